using System;

namespace XSecShared
{
    public enum TargetType
    {
        File
    }

    public enum TargetVerdict
    {
        Clean,
        Trust,
        Malware,
        Unknown
    }

    public enum SolveMethod
    {
        None
    }

    /// <summary>
    /// One verdict on one target, from the program's own checks or from an engine.
    /// </summary>
    public class ScanResult
    {
        public string Target { get; set; }
        public TargetType TargetType { get; set; }
        public TargetVerdict TargetVerdict { get; set; }
        public SolveMethod SolveMethod { get; set; }
        public DateTime FoundTime { get; set; }
        public string ThreatName { get; set; }
        /// <summary>
        /// Short engine name, such as "xave" or "rame"; the scan picks results by it.
        /// </summary>
        public string Engine { get; set; }
        public string SubEngineName { get; set; }
    }
}
