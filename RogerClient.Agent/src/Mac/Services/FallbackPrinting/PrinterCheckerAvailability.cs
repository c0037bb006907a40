/*
 * Pings printers to record whether each is reachable. A timer, started by Start and halted by
 * Stop, calls Check every interval on a thread-pool thread; Check can also be called directly.
 * Check updates each printer's IsActive flag and translated Status in place, then raises
 * PrintersChecked with the same list. A lock keeps overlapping ticks and direct calls from running
 * at once.
 */
using System.Net.NetworkInformation;
using System.Timers;

namespace RogerClient.Agent.Mac.Services.FallbackPrinting
{
    public class PrinterCheckerAvailability
    {
        public EventHandler<List<PrinterView>> PrintersChecked;

        private List<PrinterView> _printers;

        private const int pingTimeOut = 1000;
        private System.Timers.Timer _timer;
        private string _unavailableTranslation;
        private string _availableTranslation;
        private object _lock = new object();

        public PrinterCheckerAvailability(List<PrinterView> printers, int intervalMs, string unavailableTranslation, string availableTranslation)
        {
            _printers = printers;

            _timer = new System.Timers.Timer();
            _timer.Elapsed += OnTimerElapsed;
            // System.Timers.Timer rejects an interval of zero or less with ArgumentException, and
            // it repeats until stopped.
            _timer.Interval = intervalMs;

            _unavailableTranslation = unavailableTranslation;
            _availableTranslation = availableTranslation;
        }

        private void OnTimerElapsed(object sender, ElapsedEventArgs e)
        {
            Check();
        }

        public void Start()
        {
            _timer.Start();
        }

        public void Stop()
        {
            _timer.Stop();
        }

        public void Check()
        {
            lock (_lock)
            {
                foreach (var printer in _printers)
                {
                    try
                    {
                        using var ping = new Ping();
                        // Addresses are tried in order and one success ends the loop. Each failure
                        // marks the printer inactive, so it ends inactive only when every address
                        // failed. A printer with no addresses keeps its previous state.
                        foreach (var ipAddress in printer.IpAddresses)
                        {
                            // Each unanswered address waits up to one second, so three printers
                            // with two dead addresses each take about six seconds.
                            var reply = ping.Send(ipAddress, pingTimeOut);
                            if (reply.Status == IPStatus.Success)
                            {
                                printer.IsActive = true;
                                printer.Status = _availableTranslation;

                                // ping one address is enough if the printer is available
                                break;
                            }
                            else
                            {
                                printer.IsActive = false;
                                printer.Status = _unavailableTranslation;
                            }
                        }
                    }
                    catch
                    {
                        // An exception from Ping, such as an unresolvable host, marks the printer
                        // unavailable and skips its remaining addresses.
                        printer.Status = _unavailableTranslation;
                        printer.IsActive = false;
                    }
                }

                PrintersChecked?.Invoke(null, _printers);
            }
        }
    }
}
