/*
 * Pings every printer in a caller-supplied list and writes the outcome into each Printer's
 * IsActive and Status, using the two status strings given at construction. After Start, the timer
 * calls Check every intervalMs; Check can also be called directly, and the lock keeps a timer tick
 * and a direct call from running at once. After each full pass, PrintersChecked is raised with the
 * same list instance, so handlers see the printers updated in place.
 */
using System;
using System.Collections.Generic;
using System.Timers;

namespace VELRENIA.Common.Fallback
{
    public class PrinterCheckerAvailability
    {
        private List<Printer> _printers;

        public EventHandler<List<Printer>> PrintersChecked;
        private Timer _timer;
        private string _unavailableTranslation;
        private string _availableTranslation;
        private object _lock = new object();

        public PrinterCheckerAvailability(List<Printer> printers, int intervalMs, string unavailableTranslation, string availableTranslation)
        {
            // The list is kept by reference, so later checks see printers the caller adds or
            // removes.
            _printers = printers;
            _timer = new Timer();
            _timer.Elapsed += OnTimerElapsed;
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
                        using var pingSender = new System.Net.NetworkInformation.Ping();
                        // Each ping waits up to 1000 ms, so a pass over five unreachable printers
                        // can take about five seconds while the lock is held.
                        var reply = pingSender.Send(printer.IpAddress, 1000);

                        printer.IsActive = reply.Status == System.Net.NetworkInformation.IPStatus.Success;

                        if (reply.Status == System.Net.NetworkInformation.IPStatus.Success)
                        {
                            printer.Status = _availableTranslation;
                            printer.IsActive = true;
                        }
                        else
                        {
                            printer.Status = _unavailableTranslation;
                            printer.IsActive = false;
                        }

                    }
                    catch(Exception)
                    {
                        printer.Status = _unavailableTranslation;
                        printer.IsActive = false;
                    }

                }

                PrintersChecked?.Invoke(null, _printers);
            }
            
        }
    }
}
