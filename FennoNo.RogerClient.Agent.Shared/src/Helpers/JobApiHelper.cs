using System.Collections.Generic;
using FennoNo.RogerClient.Application.Shared;

namespace FennoNo.RogerClient.Agent.Shared.Helpers;

public static class JobApiHelper
{
    /// <summary>
    /// The job's print settings as text, for the server; settings the job does not carry are left
    /// out, and a job without settings gives an empty dictionary.
    /// </summary>
    public static Dictionary<string, string> GetPrintParameters(JobInfo jobInfo)
    {
        var parameters = new Dictionary<string, string>();
        if (jobInfo == null)
        {
            return parameters;
        }

        parameters["Paper"] = jobInfo.GetPaperName();
        Add(parameters, "Copies", jobInfo.Copies);
        Add(parameters, "Duplex", jobInfo.Duplex);
        Add(parameters, "MonoCount", jobInfo.MonoCount);
        Add(parameters, "ColorCount", jobInfo.ColorCount);
        Add(parameters, "ForceMono", jobInfo.ForceMono);
        Add(parameters, "Stapling", jobInfo.Stapling);
        Add(parameters, "Punching", jobInfo.Punching);
        Add(parameters, "Orientation", jobInfo.Orientation);
        Add(parameters, "EcoMode", jobInfo.EcoMode);
        return parameters;
    }

    private static void Add<T>(Dictionary<string, string> parameters, string name, T? value) where T : struct
    {
        if (value.HasValue)
        {
            parameters[name] = value.Value.ToString();
        }
    }
}
