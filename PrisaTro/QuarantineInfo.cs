namespace PrisaTro
{
    /// <summary>
    /// The header of a quarantine file: where the file came from and why it was taken.
    /// </summary>
    public class QuarantineInfo
    {
        public string FileName { get; set; }
        public long FileSize { get; set; }
        public string ThreatName { get; set; }
        public string FileSHA1 { get; set; }
        public string FileId { get; set; }
        public string QuarantineTime { get; set; }
    }
}
