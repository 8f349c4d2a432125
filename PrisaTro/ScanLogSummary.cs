/*
 * Plain holder for a scan's type code, file count and threat count.
 */
namespace PrisaTro
{
    public class ScanLogSummary
    {
        public int ScanType { get; set; }
        public int FileCount { get; set; }
        public int ThreatCount { get; set; }
    }
}
