/*
 * Plain settable holder for an application name and brand; both stay null unless assigned.
 */
namespace FennoNo.RogerClient.Application.Shared.Configuration;

public class ApplicationInfoOptions
{
    public string ApplicationName { get; set; }

    public string Brand { get; set; }
}
