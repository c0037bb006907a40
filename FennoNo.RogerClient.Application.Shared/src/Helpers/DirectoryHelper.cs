/*
 * Creates a named subdirectory inside an application directory and returns it. The work runs
 * through ExceptionHandlersHelper.HandleFileResultExceptions, and when that reports failure the
 * caller gets null instead of an exception.
 */
using System.IO;
using Microsoft.Extensions.Logging;

namespace FennoNo.RogerClient.Application.Shared.Helpers
{
   
    public static class DirectoryHelper
    {
        public static DirectoryInfo EnsureDirectoryExists(this string userAppDirectory, string subDirectory, ILogger logger, EventId eventId)
        {
            (bool ok, DirectoryInfo ?dir) = ExceptionHandlersHelper.HandleFileResultExceptions(Path.Combine(userAppDirectory, subDirectory), logger, eventId, () =>EnsureDirectoryExistsInternal(userAppDirectory, subDirectory));
            if (!ok)
                return null;
            return dir;
        }
        
        private static DirectoryInfo EnsureDirectoryExistsInternal(string userAppDirectory, string subDirectory)
        {
            string path = Path.Combine(userAppDirectory, subDirectory);
            if (Directory.Exists(path))
            {
                return new DirectoryInfo(path);
            }
            // The subdirectory is created only when its parent already exists. This keeps
            // Directory.CreateDirectory, which builds every missing level, from creating the
            // application directory itself.
            if (Directory.Exists(userAppDirectory) )
            {
                // Everything oke
                return Directory.CreateDirectory(path);
            }

            // A missing parent gives null, the same result the caller sees when the wrapped call
            // fails.
            return null;
        }
    }
}
