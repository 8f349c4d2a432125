/*
 * Holds one log event set for the list view and exposes its time, type name and summary as display
 * text. A DispatcherTimer started in the constructor raises PropertyChanged for TypeText and
 * SummaryText every five seconds, so bound views read them again; Dispose stops that timer.
 */
using System;
using System.ComponentModel;
using System.Windows.Threading;

namespace PrisaTro
{
    class LogsEventSetInfo : INotifyPropertyChanged, IDisposable
    {
        private readonly DispatcherTimer _dispatcherTimer;
        public string Guid { get; set; }
        public DateTime DateTime { get; set; }
        public string DateTimeText
        {
            get
            {
                return DateTime.ToString("yyyy/MM/dd HH:mm:ss");
            }
        }
        public int Type { get; set; }
        public string TypeText
        {
            get
            {
                // Enum.GetName returns null for a code that LogEventSetType does not define.
                return Enum.GetName(typeof(LogEventSetType), Type);
            }
        }
        /// <summary>
        /// Holds a ScanLogSummary for Scan sets and a string for Update sets, as Load builds them,
        /// and SummaryText relies on that pairing.
        /// </summary>
        public dynamic Summary { get; set; }
        public string SummaryText
        {
            get
            {
                switch (Type)
                {
                    case (int)LogEventSetType.Scan:
                        // FileCount and ThreatCount are bound at run time on whatever object
                        // Summary holds.
                        return string.Format("Scanned {0} item(s), {1} threat(s) found", 
                            Summary.FileCount, 
                            Summary.ThreatCount);
                    case (int)LogEventSetType.Update:
                        return (string)Summary;
                    default:
                        // Other type codes give no summary text.
                        return null;
                }
            }
        }
        public LogsEventSetInfo ()
        {
            _dispatcherTimer = new DispatcherTimer();
            _dispatcherTimer.Interval = new TimeSpan(0, 0, 0, 5);
            _dispatcherTimer.Tick += (object sender, EventArgs e) => { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("TypeText")); };
            _dispatcherTimer.Tick += (object sender, EventArgs e) => { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("SummaryText")); };
            _dispatcherTimer.Start();
        }
        public event PropertyChangedEventHandler PropertyChanged;
        public void Dispose()
        {
            // Until stopped, the timer keeps ticking and raising both change events.
            _dispatcherTimer.Stop();
        }
    }
}
