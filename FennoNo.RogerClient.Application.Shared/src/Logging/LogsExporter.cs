/*
 * Packs log files into a zip and returns the zip's size in bytes. The archive holds the optional
 * agent log folder under Agent, the service log folder under Service, and the configuration file
 * at the root. Any failure is logged and rethrown.
 */
using System;
using System.IO.Compression;
using System.IO;
using FennoNo.RogerClient.Application.Shared.Configuration;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Logging;

namespace FennoNo.RogerClient.Application.Shared.Logging
{
    public class LogsExporter
    {
        private readonly ILogger _logger;
        private readonly StorageOptions _storageOptions;

        public LogsExporter(ILogger<LogsExporter> logger, IOptions<StorageOptions> storageOptions)
        {
            _logger = logger;
            _storageOptions = storageOptions.Value;
        }

        public long ZipTo(string zipFilePath)
        {
            // An empty agent folder path skips the Agent section.
            return ZipTo(zipFilePath, string.Empty);
        }

        public long ZipTo(string zipFilePath, string agentLogFolderPath)
        {
            try
            {
                // Update mode opens an existing zip and adds to its entries, or creates the file
                // when it does not exist.
                using (ZipArchive archive = ZipFile.Open(zipFilePath, ZipArchiveMode.Update))
                {
                    if (!string.IsNullOrEmpty(agentLogFolderPath))
                    {
                        // GetFiles is not recursive, so only files directly in the folder are
                        // added.
                        foreach (var logFilePath in Directory.GetFiles(agentLogFolderPath))
                        {
                            AddFileToZip(archive, logFilePath, "Agent");
                        }
                    }

                    foreach (var logFilePath in Directory.GetFiles(_storageOptions.DataApplicationLogFolder))
                    {
                        AddFileToZip(archive, logFilePath, "Service");
                    }

                    // An empty zip directory puts the configuration file at the archive root under
                    // its own file name.
                    AddFileToZip(archive, _storageOptions.ConfigurationFilePath, "");
                }

                // Read after the archive is disposed, so the length includes everything just
                // written.
                return new FileInfo(zipFilePath).Length;
            }
            catch (Exception ex)
            {
                _logger.LogError("Exporting logs to zip file failed | Error={Message}", ex.Message);
                throw;
            }
        }

        private static void AddFileToZip(ZipArchive zip, string filePath, string zipDirectory)
        {
            // Copy to a temp file first so a log file that is still open for writing can be read;
            // the temp copy is deleted even if copying or adding the entry fails.
            var tmpFile = Path.GetTempFileName();
            try
            {
                File.Copy(filePath, tmpFile, true);
                zip.CreateEntryFromFile(tmpFile, Path.Combine(zipDirectory, Path.GetFileName(filePath)));
            }
            finally
            {
                File.Delete(tmpFile);
            }
        }
    }
}
