/*
 * Carries the result code of a fallback toast notification plus optional fallback printer data.
 * Neither can be changed from outside after construction. Passing null to the second constructor
 * gives the same null FbPrinter as the first constructor.
 */
using FennoNo.RogerClient.Application.Shared.Models;

namespace FennoNo.RogerClient.Agent.Shared.Services.FallbackPrinting
{
    public class FallbackNotificationResult
    {
        /// <summary>
        /// Fallback toast notification result code.
        /// </summary>
        public readonly FallbackWindowMessageResultCode Result;

        /// <summary>
        /// Fallback printer data
        /// </summary>
        public FbPrinterData FbPrinter { get; private set; }

        /// <summary>
        /// Fallback toast notification result.
        /// </summary>
        public FallbackNotificationResult(FallbackWindowMessageResultCode result)
        {
            Result = result;
            FbPrinter = null;
        }

        public FallbackNotificationResult(FallbackWindowMessageResultCode result, FbPrinterData fbPrinter)
        {
            Result = result;

            if (fbPrinter != null)
            {
                FbPrinter = fbPrinter;
            }
        }
    }
}
