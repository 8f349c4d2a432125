using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shell;
using System.Windows.Threading;
using XSecShared.Utilities;

namespace PrisaTro
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑: the scan view and the Toolbox, Settings and About pages.
    /// ScanAgent raises its events on scan threads, so their handlers go through the Dispatcher.
    /// </summary>
    public partial class MainWindow : Window
    {
        private static readonly string ScanListsPath = App.ProgramPath + "ScanLists.dat";
        private readonly ToolboxPage _toolboxPage = new ToolboxPage();
        private readonly SettingsPage _settingsPage = new SettingsPage();
        private readonly AboutPage _aboutPage = new AboutPage();
        private readonly ObservableCollection<ThreatInfo> _threats = new ObservableCollection<ThreatInfo>();
        /// <summary>
        /// Looks for targets that App queued in ScanLists.dat, here or in another instance.
        /// </summary>
        private readonly DispatcherTimer _scanListsTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        /// <summary>
        /// Ticks every minute and runs the update once Update.Period has passed since the last
        /// one, so that a changed period applies at once.
        /// </summary>
        private readonly DispatcherTimer _updateTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        private DateTime _lastUpdateTime = DateTime.Now;
        /// <summary>
        /// The finished scan's guid and log setting: the threats it found are resolved after
        /// ScanGuid has been cleared.
        /// </summary>
        private string _lastScanGuid = "";
        private bool _lastScanLog;

        public MainWindow()
        {
            InitializeComponent();
            GridScan.DataContext = ScanInfo.scanInfo;
            TbUpdateStage.DataContext = UpdateStageInfo.updateStageInfo;
            LvThreats.ItemsSource = _threats;
            TaskbarItemInfo = new TaskbarItemInfo();
            TbLastScanTime.Text = Settings.XSecSettings.Scan.LastScanTime;
            RefreshPauseResumeText();
            MbScan.IsChecked = true;

            _settingsPage.RefreshPageContentEvent += RefreshPageContent;
            ScanAgent.SetLastScanTimeEvent += (sender, e) => Dispatcher.BeginInvoke(() => TbLastScanTime.Text = Settings.XSecSettings.Scan.LastScanTime);
            ScanAgent.TaskbarProgUpdateEvent += (sender, e) => Dispatcher.BeginInvoke(() =>
            {
                TaskbarItemInfo.ProgressState = TaskbarItemProgressState.Normal;
                TaskbarItemInfo.ProgressValue = (double)sender;
            });
            ScanAgent.TaskbarProgPauseEvent += (sender, e) => Dispatcher.BeginInvoke(() => TaskbarItemInfo.ProgressState = TaskbarItemProgressState.Paused);

            _scanListsTimer.Tick += (sender, e) => ScanQueuedTargets();
            _scanListsTimer.Start();
            ScanQueuedTargets();
            _updateTimer.Tick += UpdateTimer_Tick;
            _updateTimer.Start();
        }

        private void MenuButton_Checked(object sender, RoutedEventArgs e)
        {
            Page page = sender == MbToolbox ? _toolboxPage : sender == MbSettings ? _settingsPage : sender == MbAbout ? _aboutPage : null;
            GridScan.Visibility = page == null ? Visibility.Visible : Visibility.Collapsed;
            FrmPage.Visibility = page == null ? Visibility.Collapsed : Visibility.Visible;
            if (page != null)
            {
                FrmPage.Navigate(page);
            }
        }

        /// <summary>
        /// After a language change: the texts that are not DynamicResources.
        /// </summary>
        private void RefreshPageContent(object sender, EventArgs e)
        {
            RefreshPauseResumeText();
            // Setting the stage again makes its binding read the text in the new language.
            UpdateStageInfo.updateStageInfo.iUpdateStage = UpdateStageInfo.updateStageInfo.iUpdateStage;
        }

        private void RefreshPauseResumeText()
        {
            BtnPauseResume.Content = App.GetString(ScanInfo.scanInfo.ScanProgressState == (int)ScanProgressState.Paused ? "MainWindowResume" : "MainWindowPause");
        }

        private void SetScanButtons(bool scanning)
        {
            BtnQuickScan.IsEnabled = !scanning;
            BtnFullScan.IsEnabled = !scanning;
            BtnPauseResume.IsEnabled = scanning;
            BtnStop.IsEnabled = scanning;
        }

        private void BtnQuickScan_Click(object sender, RoutedEventArgs e)
        {
            StartScan((int)ScanMode.QuickScan);
        }

        private void BtnFullScan_Click(object sender, RoutedEventArgs e)
        {
            StartScan((int)ScanMode.FullScan);
        }

        private void BtnPauseResume_Click(object sender, RoutedEventArgs e)
        {
            ScanAgent.PauseOrResumeScan();
            RefreshPauseResumeText();
        }

        private void BtnStop_Click(object sender, RoutedEventArgs e)
        {
            ScanAgent.StopScan();
        }

        /// <summary>
        /// Starts a scan from zero counts and an empty list when none is running. ScanAgent's
        /// three handlers are subscribed before its thread starts, since it raises
        /// UpdateListViewEvent without a null check and clears all three when the scan ends.
        /// </summary>
        private void StartScan(int type, (int, string)[] targets = null)
        {
            if (!ScanAgent.IdleForScan())
            {
                return;
            }
            _threats.Clear();
            ScanInfo.scanInfo.Progress = 0;
            ScanInfo.scanInfo.FileCount = 0;
            ScanInfo.scanInfo.ThreatCount = 0;
            ScanInfo.scanInfo.CurrentFile = "";
            if (!ScanAgent.SetScanInfo(type, targets))
            {
                return;
            }
            BtnResolve.IsEnabled = false;
            SetScanButtons(true);
            ScanAgent.OnUpdateListView += OnUpdateListView;
            ScanAgent.OnScanFinishOrPause += OnScanFinishOrPause;
            ScanAgent.OnEnableProcessBtn += OnEnableProcessBtn;
            new Thread(() =>
            {
                ScanAgent.ScanThread(ScanInfo.scanInfo);
                Dispatcher.Invoke(OnScanThreadEnd);
            }) { IsBackground = true }.Start();
        }

        private void OnUpdateListView(object sender, EventArgs e)
        {
            Dispatcher.BeginInvoke(() => _threats.Add((ThreatInfo)sender));
        }

        /// <summary>
        /// Raised every second while paused and once when the scan ends.
        /// </summary>
        private void OnScanFinishOrPause(object sender, EventArgs e)
        {
            Dispatcher.BeginInvoke(RefreshPauseResumeText);
        }

        private void OnEnableProcessBtn(object sender, EventArgs e)
        {
            Dispatcher.BeginInvoke(() => BtnResolve.IsEnabled = true);
        }

        /// <summary>
        /// Runs once ScanThread has returned and cleared its handlers, so that the next scan can
        /// subscribe again: the program is idle from here on.
        /// </summary>
        private void OnScanThreadEnd()
        {
            _lastScanGuid = ScanInfo.scanInfo.ScanGuid;
            _lastScanLog = ScanInfo.scanInfo.Scan_Log;
            ScanInfo.scanInfo.ScanGuid = "";
            TaskbarItemInfo.ProgressState = TaskbarItemProgressState.None;
            SetScanButtons(false);
            RefreshPauseResumeText();
        }

        /// <summary>
        /// When idle, scans the targets queued one a line in ScanLists.dat and removes the file. A
        /// file that cannot be read yet is tried again at the next tick.
        /// </summary>
        private void ScanQueuedTargets()
        {
            if (!File.Exists(ScanListsPath) || !ScanAgent.IdleForScan())
            {
                return;
            }
            string[] targets;
            try
            {
                targets = File.ReadAllLines(ScanListsPath).Where(i => !string.IsNullOrWhiteSpace(i)).ToArray();
                File.Delete(ScanListsPath);
            }
            catch (Exception)
            {
                return;
            }
            if (targets.Length != 0)
            {
                StartScan((int)ScanMode.CustomScan, targets.Select(i => ((int)TARGET_MIMETYPE.FILE, i)).ToArray());
            }
        }

        /// <summary>
        /// Resolves each checked threat whose action is resolve: quarantined when the scan backs
        /// up before resolving, deleted otherwise. A threat that cannot be resolved stays in the
        /// list, unprocessed.
        /// </summary>
        private async void BtnResolve_Click(object sender, RoutedEventArgs e)
        {
            BtnResolve.IsEnabled = false;
            var backup = ScanInfo.scanInfo.Scan_BackupBeforeResolve;
            foreach (var threat in _threats.Where(i => i.CheckedItem && i.SelectedAction == 1 && i.NotProcessed).ToList())
            {
                var resolved = await Task.Run(() => backup
                    ? Quarantine.Isolate(threat.ThreatPath, threat.ThreatName, Quarantine.QuarantineDir)
                    : FileUtil.KillLockedProcessesAndDeleteFile(threat.ThreatPath));
                if (!resolved)
                {
                    continue;
                }
                threat.NotProcessed = false;
                _threats.Remove(threat);
                if (_lastScanLog)
                {
                    LogsHelper.EnqueueNewEventDetailsTask(DateTime.Now, _lastScanGuid, backup ? LogType.ThreatQuarantined : LogType.ThreatDeleted, threat);
                }
            }
            BtnResolve.IsEnabled = _threats.Count != 0;
        }

        private async void UpdateTimer_Tick(object sender, EventArgs e)
        {
            var period = Settings.XSecSettings.Update.Period;
            if (period <= TimeSpan.Zero || DateTime.Now - _lastUpdateTime < period)
            {
                return;
            }
            _updateTimer.Stop();
            if (await Task.Run(UpdateOperation.Update))
            {
                MessageBox.Show(App.GetString("MainWindowUpdateRestart"), App.GetString("Notice"), MessageBoxButton.OK, MessageBoxImage.Information);
            }
            _lastUpdateTime = DateTime.Now;
            _updateTimer.Start();
        }

        /// <summary>
        /// CloseAction 0 ends the whole process, with any other window still open; 1 minimizes the
        /// window instead.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (Settings.XSecSettings.Common.CloseAction == 1)
            {
                e.Cancel = true;
                WindowState = WindowState.Minimized;
                return;
            }
            Environment.Exit(0);
        }
    }
}
