/*
 * Central table of EventId values that tag log entries by area. Each pairs a numeric id with a
 * short name, so logs can be filtered by either one.
 */
using Microsoft.Extensions.Logging;

namespace FennoNo.RogerClient.Application.Shared.Logging
{
    public static class LogEvents
    {
        /// <summary>
        /// Ids mostly step by ten per area, and related areas sit in the same decade, as the auth
        /// ids 1030 to 1033 do.
        /// </summary>
        public static readonly EventId HostedService = new EventId(1000, "HostedService");
        public static readonly EventId Network = new EventId(1010, "Network");
        public static readonly EventId Http = new EventId(1011, "Http");
        public static readonly EventId FbJobsManager = new EventId(1019, "FbJobsManager");
        public static readonly EventId JobsManager = new EventId(1020, "JobsMng");
        public static readonly EventId JobsReleaser = new EventId(1021, "JobsReleaser");
        public static readonly EventId JobsCloudStorage = new EventId(1022, "JobsCloudStorage");
        public static readonly EventId Authentication = new EventId(1030, "Auth");
        public static readonly EventId AuthCallback = new EventId(1031, "AuthCallback");
        public static readonly EventId AuthManager = new EventId(1032, "AuthMng");
        public static readonly EventId Login = new EventId(1032, "Login");
        public static readonly EventId Logout = new EventId(1033, "Logout");
        public static readonly EventId Roger = new EventId(1040, "Roger");
        public static readonly EventId Install = new EventId(1050, "Install");
        public static readonly EventId Storage = new EventId(1060, "Storage");
        /// <summary>
        /// Used by EventLoggingExtensions for every event-received entry.
        /// </summary>
        public static readonly EventId Events = new EventId(1070, "Events");
        public static readonly EventId Rabbit = new EventId(1080, "Rabbit");
        /// <summary>
        /// Used by IpcPortProvider for reading and writing the services ini file.
        /// </summary>
        public static readonly EventId AppIni = new EventId(1090, "AppIni");
        public static readonly EventId AppProfile = new EventId(1091, "AppProfile");
        public static readonly EventId TokenManager = new EventId(1100, "TokenMng");
        /// <summary>
        /// Also used by IpcPortProvider for its critical write and registry failures.
        /// </summary>
        public static readonly EventId Startup = new EventId(1110, "Startup");
        public static readonly EventId Lpr = new EventId(1120, "LPR");
        public static readonly EventId Ipc = new EventId(1130, "Ipc");
        public static readonly EventId SessionManager = new EventId(1140, "Session");
        public static readonly EventId TenantManager = new EventId(1150, "TenantMng");
        public static readonly EventId Wpf = new EventId(1160, "Wpf");
        /// <summary>
        /// Used by BlobStorageManager when a server call returns no response.
        /// </summary>
        public static readonly EventId Operation = new EventId(1170, "Operation");
        public static readonly EventId ServerState = new EventId(1180, "ServerState");
        public static readonly EventId Notification = new EventId(1190, "Notification");
        /// <summary>
        /// Ids from 2000 form a second range, separate from the 1000 to 1190 block.
        /// </summary>
        public static readonly EventId PowerMng = new EventId(2000, "Power");
        public static readonly EventId QrCode = new EventId(2010, "QR");
        public static readonly EventId Lpm = new EventId(2220, "LPM");

    }
}
