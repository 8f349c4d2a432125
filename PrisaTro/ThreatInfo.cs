namespace PrisaTro
{
    public enum ITEMTYPE
    {
        ITEM_FILE
    }

    /// <summary>
    /// One threat found by a scan: a row of the main window's list and a scan log detail.
    /// </summary>
    public class ThreatInfo
    {
        public ITEMTYPE ItemType { get; set; }
        public bool CheckedItem { get; set; }
        public bool SelectedItem { get; set; }
        /// <summary>
        /// True until the threat has been quarantined or deleted.
        /// </summary>
        public bool NotProcessed { get; set; }
        public string ThreatPath { get; set; }
        public string ThreatName { get; set; }
        public string DetectEngine { get; set; }
        /// <summary>
        /// 0 ignore, 1 resolve.
        /// </summary>
        public int SelectedAction { get; set; }
    }
}
