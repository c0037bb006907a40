/*
 * Print settings of a job, serialized with Newtonsoft.Json under snake_case names. Most fields are
 * nullable, so a value the source never set stays null and is not read as zero or false.
 */
using System;
using FennoNo.RogerClient.Application.Shared.Models;
using FennoNo.RogerClient.Application.Shared.RestApi.PrintableJobs;
using Newtonsoft.Json;


namespace FennoNo.RogerClient.Application.Shared
{
    [Serializable]
    public class JobInfo
    {
        /// <summary>
        /// Version and Pjl are not nullable, so a missing value reads as 0 and false.
        /// </summary>
        [JsonProperty("version")]
        public int Version;

        [PlatformSpecific]
        [JsonProperty("pjl")]
        public bool Pjl;

        [PlatformSpecific]
        [JsonProperty("pdl")]
        public int? Pdl;

        [JsonProperty("paper")]
        public int? Paper;

        [JsonProperty("mono_count")]
        public int? MonoCount;

        [JsonProperty("color_count")]
        public int? ColorCount;

        [JsonProperty("duplex")]
        public int? Duplex;

        [JsonProperty("copies")]
        public int? Copies;

        [JsonProperty("force_mono")]
        public bool? ForceMono;

        [JsonProperty("stapling")]
        public int? Stapling;

        [JsonProperty("punching")]
        public int? Punching;

        [JsonProperty("orientation")]
        public int? Orientation;

        [JsonProperty("eco_mode")]
        public bool? EcoMode;

        /// <summary>
        /// Returns the Paper enum name, or "Other" when Paper is null, otherSize or OtherSize2, or has no matching
        /// name.
        /// </summary>
        public string GetPaperName()
        {
            // In the comparisons the bare name Paper means this field, so the enum is written with
            // its namespace. Inside typeof only types are looked up, so Paper there is the enum.
            // For example, null gives "Other" without calling GetName. A defined ordinary size
            // gives its member name. Any exception from the lookup also ends in "Other".
            try
            {
                // Enum.GetName returns null, not an exception, for undefined values.
                return Paper == null || Paper == (int)RestApi.PrintableJobs.Paper.otherSize || Paper == (int)RestApi.PrintableJobs.Paper.OtherSize2
                    ? "Other"
                    : Enum.GetName(typeof(Paper), Paper) ?? "Other";
            }
            catch
            {
                return "Other";
            }
        }
    }
}
