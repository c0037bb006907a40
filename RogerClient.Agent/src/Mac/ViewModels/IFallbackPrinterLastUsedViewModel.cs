/*
 * Declares one Initialize call that returns a list of PrinterView items.
 */
using RogerClient.Agent.Mac.Services.FallbackPrinting;
using System.Collections.Generic;

namespace RogerClient.Agent.Mac.ViewModels;

public interface IFallbackPrinterLastUsedViewModel
{
    List<PrinterView> Initialize();
}
