using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace PrisaTro
{
    /// <summary>
    /// Scanning and Paused stand side by side: ScanAgent treats every state between them as
    /// running.
    /// </summary>
    public enum ScanProgressState
    {
        Waiting,
        Scanning,
        Paused,
        Stopped,
        Finished
    }

    public enum ScanMode
    {
        QuickScan = 1,
        FullScan = 2,
        CustomScan = 3
    }

    public enum TARGET_MIMETYPE
    {
        FILE = 1
    }

    /// <summary>
    /// The one scan at a time: its settings, copied when it is set up, and its progress. It is
    /// written to the scan log and read back by the log viewer.
    /// </summary>
    public class ScanInfo : INotifyPropertyChanged
    {
        public static ScanInfo scanInfo = new ScanInfo();

        private int _scanProgressState;
        private int _progress;
        private int _fileCount;
        private int _threatCount;
        private string _currentFile = "";

        /// <summary>
        /// "" while no scan is set up or running.
        /// </summary>
        public string ScanGuid { get; set; } = "";
        /// <summary>
        /// A ScanMode value.
        /// </summary>
        public int Type { get; set; }
        public (int, string)[] ScanTarget { get; set; }
        public bool Engine_XSecHeurScan { get; set; }
        public bool Engine_RavGenericScan { get; set; }
        public bool Engine_RavCloudScan { get; set; }
        public bool Scan_Log { get; set; }
        public bool Scan_BackupBeforeResolve { get; set; }
        public int Scan_DefaultAction { get; set; }
        public string ProgramVersion { get; set; }
        public string RisingVirusDBVersion { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }

        /// <summary>
        /// A ScanProgressState value.
        /// </summary>
        public int ScanProgressState
        {
            get { return _scanProgressState; }
            set { _scanProgressState = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Percent of the files found so far.
        /// </summary>
        public int Progress
        {
            get { return _progress; }
            set { _progress = value; OnPropertyChanged(); }
        }

        public int FileCount
        {
            get { return _fileCount; }
            set { _fileCount = value; OnPropertyChanged(); }
        }

        public int ThreatCount
        {
            get { return _threatCount; }
            set { _threatCount = value; OnPropertyChanged(); }
        }

        public string CurrentFile
        {
            get { return _currentFile; }
            set { _currentFile = value; OnPropertyChanged(); }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
