/*
 * Display wrapper over FbPrinterData that copies all of its fields and adds selection and status.
 * Two views are equal when both are exactly PrinterView with the same Id.
 */
using FennoNo.RogerClient.Application.Shared.Models;

namespace RogerClient.Agent.Mac.Services.FallbackPrinting
{
    public class PrinterView : FbPrinterData
    {
        public bool IsSelected { get; set; }
        public string Status { get; set; }

        /// <summary>
        /// Joined with a bare comma, so addresses a and b show as "a,b".
        /// </summary>
        public string IpAddressesText => string.Join(",", IpAddresses);
       
        public PrinterView(FbPrinterData data) : base(data.Id, data.DisplayName, data.Brand, data.IsActive, data.HasTerminal, data.SerialNumber, data.IpAddresses, data.Hosts) { }

        public override bool Equals(object obj)
        {
            if (obj != null && typeof(PrinterView).Equals(obj.GetType()))
            {
                if (this.Id == (obj as PrinterView).Id)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
