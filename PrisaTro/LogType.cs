namespace PrisaTro
{
    /// <summary>
    /// The kind of a log summary.
    /// </summary>
    public enum LogEventSetType
    {
        Scan,
        Update
    }

    /// <summary>
    /// The kind of a log detail.
    /// </summary>
    public enum LogType
    {
        ScanInformation,
        ThreatDetected,
        ThreatDeleted,
        ThreatQuarantined,
        Additional
    }
}
