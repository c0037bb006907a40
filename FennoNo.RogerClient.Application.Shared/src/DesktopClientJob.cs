/*
 * A Job with its printer, user and send flag added; the copying constructor takes every shared
 * field from the source job.
 */
using System;

namespace FennoNo.RogerClient.Application.Shared
{
    public class DesktopClientJob : Job
    {
        public long PrinterId { get; set; }
        public bool IsSendToServer { get; set; }

        public int UserId { get; set; }

        /// <summary>
        /// The property is getter-only, so each new object gets the local time at its construction,
        /// including objects made by the copying constructor.
        /// </summary>
        public DateTime Released { get; } = DateTime.Now;

        public DesktopClientJob()
        { }

        public DesktopClientJob(Job job, long printerId, int userId)
            : base(job)
        {
            PrinterId = printerId;
            UserId = userId;
        }
    }
}
