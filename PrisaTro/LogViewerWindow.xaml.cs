/*
 * Shows stored log event sets in a list and the formatted details of the selected one, reading and
 * changing the shared LogsHelper.Log context. Picking a type in CmbLogType calls Load, which
 * disposes the old rows and rebuilds the list from the summary rows of that type. Selecting a row
 * reads the detail rows that share its Guid into TbxLogDetail. Deleting removes the summary and
 * detail rows of each selected Guid, saves, and reloads through the combo handler. Every read and
 * write of the context runs under the write side of LogsHelper.DataBaseLock, and GetInstance hands
 * out one window until Window_Closing clears it.
 */
using Newtonsoft.Json;
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PrisaTro.Models;
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using XSecShared.Utilities;

namespace PrisaTro
{
    /// <summary>
    /// LogViewerWindow.xaml 的交互逻辑
    /// </summary>
    public partial class LogViewerWindow : Window
    {
        /// <summary>
        /// Guards creation of the shared window in GetInstance.
        /// </summary>
        private readonly static object _instanceLock = new object();
        /// <summary>
        /// Set by GetInstance and reset to null when the window closes.
        /// </summary>
        public static LogViewerWindow instanceLogViewerWindow;
        /// <summary>
        /// Bound to LvLogView; Load refills this one collection in place rather than replacing it.
        /// </summary>
        private readonly ObservableCollection<LogsEventSetInfo> _logsEventSetsList;
        public LogViewerWindow()
        {
            InitializeComponent();
            _logsEventSetsList = new ObservableCollection<LogsEventSetInfo>();
            // Index 0 is the all-types choice in CmbLogType_SelectionChanged, so selecting it
            // loads every Scan and Update set.
            CmbLogType.SelectedIndex = 0;
        }
        private void Load (LogEventSetType? type = null)
        {
            // The collection is null until the constructor creates it, so a call made before that
            // returns without touching the list.
            if (_logsEventSetsList == null)
                return;
            // Each old item runs a timer that keeps raising change events, and disposing it stops
            // that timer before the item is dropped.
            foreach (LogsEventSetInfo oldItem in _logsEventSetsList)
                oldItem.Dispose();
            _logsEventSetsList.Clear();
            // LogsHelper's queue thread reads the same context under an upgradeable lock, which
            // admits readers, and a DbContext serves one thread at a time: reads take the write
            // lock.
            using (new WriterGuard(LogsHelper.DataBaseLock))
            {
                foreach (LogsSummary item in LogsHelper.Log.LogsSummaries)
                {
                    // A null type means no filter; otherwise the stored int is compared with the
                    // enum value.
                    if(!type.HasValue || item.Type == (int)type)
                    {
                        // Rows of any other type are skipped, even when no filter is set.
                        switch (item.Type)
                        {
                            case (int)LogEventSetType.Scan:
                                // Inserting at index 0 reverses the read order, so rows A, B, C
                                // read in that order show as C, B, A. The summary JSON becomes a
                                // ScanLogSummary, whose counts SummaryText reads.
                                _logsEventSetsList.Insert(0, new LogsEventSetInfo()
                                {
                                    DateTime = item.Time,
                                    Guid = item.Guid,
                                    Summary = JsonConvert.DeserializeObject<ScanLogSummary>(item.Summary),
                                    Type = item.Type
                                });
                                break;
                            case (int)LogEventSetType.Update:
                                // Update summaries are stored as a JSON string literal and come
                                // back as a plain string.
                                _logsEventSetsList.Insert(0, new LogsEventSetInfo()
                                {
                                    DateTime = item.Time,
                                    Guid = item.Guid,
                                    Summary = JsonConvert.DeserializeObject<string>(item.Summary),
                                    Type = item.Type
                                });
                                break;
                        }
                    }
                }
            }
            // Each call assigns the same collection, so after the first load this only repeats the
            // binding; the Insert calls already told the view about the new rows.
            LvLogView.ItemsSource = _logsEventSetsList;
        }
        //无边框窗体可拖动+关闭最小化按钮
        private void DP_Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Begin dragging the window
            base.OnMouseLeftButtonDown(e);
            // DragMove only works while the left mouse button is down, which holds inside this
            // handler.
            this.DragMove();
        }

        private void Img_Close_Btn_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.Close();
        }
        private void Img_Min_Btn_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }
        /// <summary>
        /// The first null test skips the lock once a window exists, and the second test, under the
        /// lock, keeps two threads from each building one.
        /// </summary>
        public static LogViewerWindow GetInstance()
        {
            if (instanceLogViewerWindow == null)
            {
                lock (_instanceLock)
                {
                    if (instanceLogViewerWindow == null)
                    {
                        instanceLogViewerWindow = new LogViewerWindow();
                    }
                }
            }
            return instanceLogViewerWindow;
        }

        private void CmbLogType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The delete handler calls this directly with CmbLogType and a null event argument,
            // which is never read here.
            if(sender is XSecControls.XSecComboBox cmbLog)
            {
                // Any other index, such as -1 when nothing is selected, leaves the list as it is.
                switch (cmbLog.SelectedIndex)
                {
                    case 0:
                        Load();
                        break;
                    case 1:
                        Load(LogEventSetType.Scan);
                        break;
                    case 2:
                        Load(LogEventSetType.Update);
                        break;
                }
            }
        }
        private void LvLogView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectedItem is null when the selection is cleared, for example when Load empties
            // the list, and the detail box then keeps its old text.
            if (LvLogView.SelectedItem is LogsEventSetInfo eventSet)
            {
                string content = string.Empty;
                using (new WriterGuard(LogsHelper.DataBaseLock))
                {
                    // Detail rows carry the Guid of their event set, and all rows of that set are
                    // formatted in the order the query returns them.
                    foreach (LogsDetail detail in LogsHelper.Log.LogsDetails.Where(i => i.Guid == eventSet.Guid))
                    {
                        switch(detail.Type)
                        {
                            case (int)LogType.ScanInformation:
                                ScanInfo scanInfo = JsonConvert.DeserializeObject<ScanInfo>(detail.Content);
                                // The scan information block lists versions and the on or off
                                // state of each engine and of backup, then the scan targets.
                                content += "Basic Info: \n";
                                content += "---------------------\n";
                                content += "Program Version: " + scanInfo.ProgramVersion + "\n";
                                content += "Rising Virus Database Version: " + scanInfo.RisingVirusDBVersion + "\n";
                                content += "X-Sec Heuristic Engine: " + (scanInfo.Engine_XSecHeurScan ? "Enabled" : "Disabled");
                                content += "\n";
                                content += "Rising Antivirus Engine: " + (scanInfo.Engine_RavGenericScan ? "Enabled" : "Disabled");
                                content += "\n";
                                content += "Rising Cloud Engine: " + (scanInfo.Engine_RavCloudScan ? "Enabled" : "Disabled");
                                content += "\n";
                                content += "Backup Before Resolve: " + (scanInfo.Scan_BackupBeforeResolve ? "Enabled" : "Disabled");
                                content += "\n";
                                content += "---------------------\n";
                                content += "Targets: \n";
                                content += "---------------------\n";
                                // The second element of each target tuple is joined with newlines,
                                // and every question mark in the result becomes a percent sign, so
                                // a?b shows as a%b.
                                content += scanInfo.ScanTarget.Select(j => j.Item2).Aggregate((accu, next) => accu + "\n" + next).Replace("?", "%") + "\n";
                                content += "---------------------\n";
                                
                                break;
                            case (int)LogType.ThreatDetected:
                                ThreatInfo threatInfo = JsonConvert.DeserializeObject<ThreatInfo>(detail.Content);
                                // Each threat line starts with the detail time in year/month/day
                                // 24-hour form, followed by the path, the engine in brackets and
                                // the threat name.
                                content += string.Format("{0:yyyy/MM/dd HH:mm:ss} Threat Detected: {1} -- [{2}] {3}\n",
                                    detail.Time, threatInfo.ThreatPath, threatInfo.DetectEngine, threatInfo.ThreatName);
                                break;
                            case (int)LogType.ThreatDeleted:
                                ThreatInfo threatDel = JsonConvert.DeserializeObject<ThreatInfo>(detail.Content);
                                content += string.Format("{0:yyyy/MM/dd HH:mm:ss} Threat Deleted: {1}\n",
                                    detail.Time, threatDel.ThreatPath);
                                break;
                            case (int)LogType.ThreatQuarantined:
                                ThreatInfo threatQ = JsonConvert.DeserializeObject<ThreatInfo>(detail.Content);
                                content += string.Format("{0:yyyy/MM/dd HH:mm:ss} Threat Quarantined: {1}\n",
                                    detail.Time, threatQ.ThreatPath);
                                break;
                            case (int)LogType.Additional:
                                // Additional content is appended as stored, with no newline added
                                // after it.
                                content += JsonConvert.DeserializeObject<string>(detail.Content);
                                break;
                        }
                    }
                }
                // When no detail rows match, the box is set to an empty string.
                TbxLogDetail.Text = content;
            }
        }

        private void TbxLogDetail_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            double offset = TbxLogDetail.VerticalOffset;
            // A wheel notch usually reports 120, which gives 24 pixels; integer division turns any
            // delta from -4 to 4 into 0, so those events do not move the text.
            int delta = e.Delta / 5;
            // Positive deltas scroll up and stop at the top offset of 0, while negative deltas add
            // their size to the offset.
            if (delta >= 0)
                offset = Math.Max(offset - delta, 0);
            else
                offset += Math.Abs(delta);
            TbxLogDetail.ScrollToVerticalOffset(offset);
        }

        private async void BtnLogDelete_ClickAsync(object sender, RoutedEventArgs e)
        {
            // Nothing is done when no rows are selected.
            if(LvLogView.SelectedItems.Count !=0)
            {
                using (new WriterGuard(LogsHelper.DataBaseLock))
                {
                    foreach (object selectedItem in LvLogView.SelectedItems)
                    {
                        if (selectedItem is LogsEventSetInfo eventSet)
                        {
                            // RemoveRange only marks the matching rows as deleted; the single save
                            // below writes the deletions for all selected sets together.
                            LogsHelper.Log.LogsSummaries.RemoveRange(LogsHelper.Log.LogsSummaries.Where(i => i.Guid == eventSet.Guid));
                            LogsHelper.Log.LogsDetails.RemoveRange(LogsHelper.Log.LogsDetails.Where(i => i.Guid == eventSet.Guid));
                        }
                    }
                    await LogsHelper.Log.SaveChangesAsync();
                }
                // The detail text may belong to a set that was just deleted, so it is cleared.
                TbxLogDetail.Clear();
                // Rebuilding the list disposes the old items and reads the rows again after the
                // delete, of the type that the box still shows.
                CmbLogType_SelectionChanged(CmbLogType, null);
            }
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // A closed WPF window cannot be shown again, so clearing the field makes the next
            // GetInstance call build a new one.
            LogViewerWindow.instanceLogViewerWindow = null;
        }
    }
}
