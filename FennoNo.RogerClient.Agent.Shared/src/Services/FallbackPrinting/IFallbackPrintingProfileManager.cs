/*
 * Contract for loading, listing and saving cached fallback printer profiles; saving takes one
 * profile per call.
 */
using System.Collections.Generic;

namespace FennoNo.RogerClient.Agent.Shared.Services.FallbackPrinting;

public interface IFallbackPrintingProfileManager
{
    List<UserPrinterCache> GetFbPrintersProfiles();
    void LoadFbPrinterProfiles();
    void SaveFbPrinterProfiles(UserPrinterCache fbPrinterProfile);
}
