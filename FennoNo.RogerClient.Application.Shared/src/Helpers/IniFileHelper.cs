/*
 * Handles INI files: locating the directory that holds oem.ini, and reading an INI file with
 * recovery rules. GetDirectoryOfExistsOemIni tries up to three relative paths in order and falls
 * back to the first. TryReadIfNotDeleteAndCreateNew reads through the IniParser parser. When
 * canBeDeleted is set, a corrupt file may be deleted and replaced by an empty one; otherwise parse
 * errors give empty data and other errors propagate. The private helpers do the logging and
 * deletion.
 */
using System;
using System.IO;
using IniParser;
using IniParser.Exceptions;
using IniParser.Model;
using Microsoft.Extensions.Logging;

namespace FennoNo.RogerClient.Application.Shared.Helpers;

public static class IniFileHelper
{
    public static string GetDirectoryOfExistsOemIni(string currentPath, string relPathA, string relPathB,
        string relPathC = null)
    {
        var iniFilePathA = Path.Combine(currentPath, relPathA);
        if (File.Exists(iniFilePathA))
        {
            return Path.GetDirectoryName(iniFilePathA);
        }

        var iniFilePathB = Path.Combine(currentPath, relPathB);
        if (File.Exists(iniFilePathB))
        {
            return Path.GetDirectoryName(iniFilePathB);
        }

        // Without a third candidate, the first candidate's directory is returned even though its
        // file does not exist.
        if (string.IsNullOrEmpty(relPathC))
        {
            return Path.GetDirectoryName(iniFilePathA);
        }

        var iniFilePathC = Path.Combine(currentPath, relPathC);
        if (File.Exists(iniFilePathC))
        {
            // Strips trailing dots, so a directory that ends in the "." segment of a ".\oem.ini"
            // path loses that dot.
            return Path.GetDirectoryName(iniFilePathC).TrimEnd('.');
        }

        // Falls back to the first candidate's directory when no file exists.
        return Path.GetDirectoryName(iniFilePathA);
    }

    public static IniData TryReadIfNotDeleteAndCreateNew(this FileIniDataParser iniParser, string path,
        ILogger logger, EventId eventId, bool canBeDeleted = false, string deletionMessageDetails = "")
    {
        try
        {
            logger.LogTrace(eventId, "Reading file | File={File}", path);
            return iniParser.ReadFile(path);
        }
        catch (ParsingException pEx) when (!canBeDeleted)
        {
            HandleParsingException(pEx, logger, eventId, path);
            return new IniData();
        }
        catch (UnauthorizedAccessException uaEx)
        {
            // Access errors are logged and always rethrown, whatever canBeDeleted says.
            HandleUnauthorizedAccessException(uaEx, logger, eventId, path, canBeDeleted, deletionMessageDetails);
            throw;
        }
        catch (Exception ex)
        {
            // Without permission to delete, any other error goes back to the caller unchanged.
            if (!canBeDeleted) throw;
            if (Delete(ex, path, logger, eventId, canBeDeleted, deletionMessageDetails))
            {
                var newData = new IniData();
                // Writes the empty data at once, so the next read finds a valid, empty file.
                iniParser.WriteFile(path, newData);
                return newData;
            }
            else
            {
                throw;
            }
        }
    }

    private static bool Delete(Exception ex, string path, ILogger logger, EventId eventId, bool canBeDeleted,
        string deletionMessageDetails)
    {
        // Logs the failure before deleting; any exception from File.Delete is logged again and
        // rethrown to the caller.
        logger.LogError(eventId, ex,
            "File corrupted. It's deleted and new one is created | File={File}", path);
        try
        {
            logger.LogTrace(eventId, "Deleting file | File={File}", path);
            File.Delete(path);
            return true;
        }
        catch (UnauthorizedAccessException uaEx)
        {
            HandleUnauthorizedAccessException(uaEx, logger, eventId, path, canBeDeleted, deletionMessageDetails);
            throw;
        }
        catch (Exception e)
        {
            logger.LogCritical(eventId, e, "Deleting failed. | File={File}", path);
            throw;
        }
    }

    private static void HandleParsingException(ParsingException pEx, ILogger logger, EventId eventId,
        string path)
    {
        logger.LogWarning(eventId, "File corupted or does not exists | File={File}", path);
    }

    private static bool HandleUnauthorizedAccessException(UnauthorizedAccessException uaEx, ILogger logger,
        EventId eventId,
        string path, bool canBeDeleted, string deletionMessageDetails)
    {
        // With deletion allowed, the caller's details are appended to the message and the
        // exception object is not logged.
        if (canBeDeleted)
        {
            logger.LogCritical(eventId,
                "Unauthorized access to the file." + deletionMessageDetails + " | File={File}", path);
            return true;
        }

        logger.LogCritical(eventId, uaEx,
            "Unauthorized access to the file. The file is critical part of the system infrastructure and it's not possible to continue start Desktop Client | File={File}",
            path);
        return false;
    }
}
