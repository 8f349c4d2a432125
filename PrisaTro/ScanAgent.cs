/*
 * Runs a whole scan against the shared ScanInfo.scanInfo record. SetScanInfo claims that record by
 * giving it a GUID, fills in targets and engine options, and rebuilds the engine list and
 * per-worker configs; ScanThread then runs the scan. ScanThread starts one search thread that
 * expands the targets into a ConcurrentBag of files and one or two worker threads that take files
 * from the bag and call Scan.ScanSingleFile, then waits for them all. PauseOrResumeScan and
 * StopScan only change ScanProgressState, which the workers poll. UI code follows progress,
 * threats and completion through static events, three of which accept a single subscriber at a
 * time.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using XSecShared;
using XSecShared.Engine;
using XSecShared.EngineInterop;
using XSecShared.EngineInterop.RisingAntivirusEngineInterop;

namespace PrisaTro
{
    public class ScanAgent
    {
        /// <summary>
        /// A single database object is shared by both entries of risingAntivirusEngineConfigs:
        /// InitRisingEngine opens it once and loads each entry's Lame from it.
        /// </summary>
        private static VirusLib vlib = new VirusLib();
        /// <summary>
        /// There are two entries to match the two engineConfigs slots, so each worker thread gets
        /// its own config object.
        /// </summary>
        public static RisingAntivirusEngineConfig[] risingAntivirusEngineConfigs = new RisingAntivirusEngineConfig[] { new RisingAntivirusEngineConfig(), new RisingAntivirusEngineConfig() };
        public static EngineCollection engines = new EngineCollection();
        /// <summary>
        /// ConfigureScanEngine fills these slots, and worker thread i in ScanThread uses slot i.
        /// </summary>
        public static EngineConfig[] engineConfigs = new EngineConfig[2];
        public static event EventHandler<EventArgs> SetLastScanTimeEvent;
        public static event EventHandler<EventArgs> TaskbarProgUpdateEvent;
        public static event EventHandler<EventArgs> TaskbarProgPauseEvent;
        private static event EventHandler<EventArgs> ScanFinishOrPauseEvent;
        /// <summary>
        /// Only a first handler is kept: while one is attached, further add calls are ignored.
        /// ScanThread clears the backing field when a scan ends, so the next subscriber can attach.
        /// </summary>
        public static event EventHandler<EventArgs> OnScanFinishOrPause
        {
            add
            {
                if (ScanFinishOrPauseEvent == null)
                {
                    ScanFinishOrPauseEvent += value;
                }
            }
            remove { ScanFinishOrPauseEvent -= value; }
        }
        private static event EventHandler<EventArgs> EnableProcessBtnEvent;
        public static event EventHandler<EventArgs> OnEnableProcessBtn
        {
            add
            {
                if (EnableProcessBtnEvent == null)
                {
                    EnableProcessBtnEvent += value;
                }
            }
            remove { EnableProcessBtnEvent -= value; }
        }
        private static event EventHandler<EventArgs> UpdateListViewEvent;
        public static event EventHandler<EventArgs> OnUpdateListView
        {
            add
            {
                if (UpdateListViewEvent == null)
                {
                    UpdateListViewEvent += value;
                }
            }
            remove { UpdateListViewEvent -= value; }
        }
        public static bool InitBeldaLinEngine()
        {
            return true;
        }
        public static bool InitRisingEngine()
        {
            try
            {
                // The database path is relative, so it resolves against the process's current
                // directory.
                if (!vlib.lame_open_vdb(@"rame\malware.rmd"))
                {
                    return false;
                }

                foreach (RisingAntivirusEngineConfig config in risingAntivirusEngineConfigs)
                {
                    // If any entry fails to load, the opened database is closed before false is
                    // returned.
                    if (!config.Lame.Load(vlib))
                    {
                        vlib.lame_close_vdb();
                        return false;
                    }
                }
                return true;
            }
            catch
            {
                // Any exception from opening or loading is reported as a plain false.
                return false;
            }
        }
        public static bool InitEngine()
        {
            // InitBeldaLinEngine returns true, so the result is that of InitRisingEngine.
            return InitBeldaLinEngine() && InitRisingEngine();
        }

        /// <summary>
        /// This reads the Engine_ flags that SetScanInfo copies into ScanInfo.scanInfo, so it has
        /// to run after them; SetScanInfo calls it as its last step.
        /// </summary>
        public static void ConfigureScanEngine()
        {
            // The list is rebuilt on every scan, so a changed setting adds or drops the third
            // engine.
            engines.Clear();
            engines.Add(new BeldaLinAntivirusEngine());
            engines.Add(new BeldaLinCloudEngine());
            if (ScanInfo.scanInfo.Engine_RavGenericScan)
            {
                engines.Add(new RisingAntivirusEngine());
            }
            // Both slots are filled even when only one worker will run. The
            // risingAntivirusEngineConfigs[i] object is reused across scans, while the other
            // config objects are created anew each time.
            for (int i = 0; i < engineConfigs.Length; i++)
            {
                engineConfigs[i] = new EngineConfig();
                engineConfigs[i].BeldaLinAntivirusEngineConfig = new BeldaLinAntivirusEngineConfig();
                // The heuristic flag maps to level 1 when set and to 0 otherwise.
                engineConfigs[i].BeldaLinAntivirusEngineConfig.HeurEngineLevel = ScanInfo.scanInfo.Engine_XSecHeurScan == true ? 1 : 0;
                engineConfigs[i].BeldaLinCloudEngineConfig = new BeldaLinCloudEngineConfig();
                if (ScanInfo.scanInfo.Engine_RavGenericScan)
                {
                    engineConfigs[i].RisingAntivirusEngineConfig = risingAntivirusEngineConfigs[i];
                }
                if (ScanInfo.scanInfo.Engine_RavCloudScan)
                {
                    engineConfigs[i].RisingCloudEngineConfig = new RisingCloudEngineConfig();
                }
            }
        }

        /// <summary>
        /// A scan counts as claimed from the moment SetScanInfo assigns a GUID until ScanGuid is
        /// the empty string again.
        /// </summary>
        public static bool IdleForScan()
        {
            return ScanInfo.scanInfo.ScanGuid == "";
        }

        /// <summary>
        /// Returns false and changes nothing while a scan is claimed. targetPath is kept only for
        /// types other than 1 and 2; each item pairs a TARGET_MIMETYPE value with a path that may
        /// hold ?NAME? environment-variable placeholders.
        /// </summary>
        public static bool SetScanInfo(int type, (int, string)[] targetPath = null)
        {
            if (!IdleForScan())
            {
                return false;
            }

            ScanInfo.scanInfo.Type = type;
            ScanInfo.scanInfo.ScanTarget = targetPath;
            ScanInfo.scanInfo.ScanProgressState = (int)ScanProgressState.Waiting;
            // The settings are copied into the scan record, and ScanThread and ConfigureScanEngine
            // read these copies rather than Settings.
            ScanInfo.scanInfo.Engine_XSecHeurScan = Settings.XSecSettings.Engine.XSecHeurScan;
            ScanInfo.scanInfo.Engine_RavGenericScan = Settings.XSecSettings.Engine.RavGenericScan;
            ScanInfo.scanInfo.Engine_RavCloudScan = Settings.XSecSettings.Engine.RavCloudScan;
            ScanInfo.scanInfo.Scan_Log = Settings.XSecSettings.Scan.Log;
            ScanInfo.scanInfo.Scan_BackupBeforeResolve = Settings.XSecSettings.Scan.BackupBeforeResolve;
            ScanInfo.scanInfo.Scan_DefaultAction = Settings.XSecSettings.Scan.DefaultAction;
            ScanInfo.scanInfo.ProgramVersion = VersionInfo.XSecVersionInfo.ProgramVer;
            ScanInfo.scanInfo.RisingVirusDBVersion = VersionInfo.XSecVersionInfo.RisingVirusDBVer;

            // Setting the GUID is what makes IdleForScan return false, and the same GUID keys this
            // scan's log entries.
            ScanInfo.scanInfo.ScanGuid = Guid.NewGuid().ToString();

            switch (ScanInfo.scanInfo.Type)
            {
                // Type 1 builds a fixed folder list: both common program files variables on a
                // 64-bit OS, otherwise one, then TEMP, APPDATA, system32 under SystemRoot, and the
                // desktop. SearchFiles expands the ?NAME? placeholders later.
                case 1:
                    ScanInfo.scanInfo.ScanTarget = Environment.Is64BitOperatingSystem
                        ? new (int, string)[]
                        {
                            (1, "?CommonProgramFiles(x86)?"),
                            (1, "?CommonProgramW6432?")
                        }
                        : new (int, string)[]
                        {
                            (1, "?CommonProgramFiles?")
                        };

                    ScanInfo.scanInfo.ScanTarget = ScanInfo.scanInfo.ScanTarget
                        .Concat(new (int, string)[]
                        {
                            (1, "?TEMP?"),
                            (1, "?APPDATA?"),
                            (1, Environment.GetEnvironmentVariable("SystemRoot") + "\\system32"),
                            (1, Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory))
                        })
                        .ToArray();

                    // The log summary starts with zero counts, and ScanThread overwrites them with
                    // the totals when the scan ends.
                    if (ScanInfo.scanInfo.Scan_Log)
                        LogsHelper.EnqueueNewEventSetTask(DateTime.Now, ScanInfo.scanInfo.ScanGuid, LogEventSetType.Scan, new ScanLogSummary { FileCount = 0, ScanType = (int)ScanMode.QuickScan, ThreatCount = 0 });
                    break;
                // Type 2 targets the root of every ready fixed drive, for example C:\ and D:\.
                // Removable drives are left out because GetDeviceId is called with its default.
                case 2:
                    ScanInfo.scanInfo.ScanTarget = GetDeviceId().Select(i => (1, i)).ToArray();
                    if (ScanInfo.scanInfo.Scan_Log)
                        LogsHelper.EnqueueNewEventSetTask(DateTime.Now, ScanInfo.scanInfo.ScanGuid, LogEventSetType.Scan,
                            new ScanLogSummary
                            {
                                FileCount = 0,
                                ScanType = (int)ScanMode.FullScan,
                                ThreatCount = 0
                            });
                    break;
                // Any other type keeps the caller's targetPath and is logged as a custom scan.
                default:
                    if (ScanInfo.scanInfo.Scan_Log)
                        LogsHelper.EnqueueNewEventSetTask(DateTime.Now, ScanInfo.scanInfo.ScanGuid, LogEventSetType.Scan,
                            new ScanLogSummary
                            {
                                FileCount = 0,
                                ScanType = (int)ScanMode.CustomScan,
                                ThreatCount = 0
                            });
                    break;
            }
            // This must come after the settings copies above, which it reads.
            ConfigureScanEngine();
            return true;
        }

        /// <summary>
        /// Blocks the calling thread until the search thread and every worker have ended, then
        /// marks the record Finished and raises the completion events.
        /// </summary>
        public static void ScanThread(ScanInfo info)
        {
            info.ScanProgressState = (int)ScanProgressState.Scanning;
            info.StartTime = DateTime.Now;

            Settings.Set("Scan", "LastScanTime", info.StartTime.ToShortDateString());
            SetLastScanTimeEvent?.Invoke(null, null);
            if (info.Scan_Log)
            {
                LogsHelper.EnqueueNewEventDetailsTask(info.StartTime, info.ScanGuid, LogType.ScanInformation, info);
            }

            // These locals are shared by the thread lambdas. count is the number of top-level
            // targets whose search has finished, TOT_FILE_COUNT is the number of files found so
            // far, and FILE_COUNT is the number of files the workers have handled. lockObjSearch
            // guards the first two; lockObjScan guards the worker counters and UI updates.
            ConcurrentBag<(int, string)> targetList = new ConcurrentBag<(int, string)>();
            int count = 0;
            object lockObjSearch = new object();
            object lockObjScan = new object();
            int FILE_COUNT = 0;

            List<Thread> tScanTask = new List<Thread>();
            int TOT_FILE_COUNT = 0;

            CancellationTokenSource taskCancellationTokenSource = new CancellationTokenSource();

            // The top-level targets are searched in parallel. Files are added to targetList as
            // they are found, so the workers start consuming before the search ends.
            Thread ScanSearchTask = new Thread(() =>
            {
                System.Threading.Tasks.Parallel.ForEach(info.ScanTarget, (i, state) =>
                {
                    if (i.Item1 != (int)TARGET_MIMETYPE.FILE)
                    {
                        state.Break();
                    }
                    SearchFiles(targetList, i.Item2, 0, ref count, ref lockObjSearch, ref TOT_FILE_COUNT, taskCancellationTokenSource.Token);
                });
            });
            ScanSearchTask.Start();

            // One worker runs on machines with two or fewer processors, otherwise two. This
            // matches the two slots of engineConfigs.
            for (int i = 0; i < (Environment.ProcessorCount <= 2 ? 1 : 2); i++)
            {
                // The slot is copied to a local so that each lambda captures its own config
                // instead of the shared loop variable.
                var threadConfig = engineConfigs[i];

                tScanTask.Add(new Thread(() =>
                {
                    // Workers can see an empty bag while the search is still adding, so they loop
                    // on the target count too. A stopped search may never complete that count, so
                    // Stopped ends the loop as well.
                    while ((count != info.ScanTarget.Length || targetList.Count != 0) && info.ScanProgressState != (int)ScanProgressState.Stopped)
                    {
                        while (info.ScanProgressState == (int)ScanProgressState.Paused)
                        {
                            TaskbarProgPauseEvent?.Invoke(null, null);
                            ScanFinishOrPauseEvent?.Invoke(null, null);
                            Thread.Sleep(1000);
                        }

                        // TryTake fails while the bag is momentarily empty, and the loop then
                        // returns to its condition.
                        if (targetList.TryTake(out var tmpTarget))
                        {
                            // A state outside the numeric range from Scanning to Paused ends this
                            // worker, and the item just taken is dropped.
                            if (info.ScanProgressState < (int)ScanProgressState.Scanning || info.ScanProgressState > (int)ScanProgressState.Paused)
                            {
                                break;
                            }
                            // Entries that are not files, or files that no longer exist, still
                            // count as handled so that FILE_COUNT can reach TOT_FILE_COUNT.
                            if (tmpTarget.Item1 != (int)TARGET_MIMETYPE.FILE || !File.Exists(tmpTarget.Item2))
                            {
                                lock (lockObjScan)
                                {
                                    info.FileCount = ++FILE_COUNT;
                                    // Progress is an integer percentage: 37 handled of 150 found
                                    // gives 3700 / 150 = 24. TOT_FILE_COUNT can still grow while
                                    // the search runs, so the percentage can go down.
                                    info.Progress = FILE_COUNT * 100 / TOT_FILE_COUNT;
                                }
                                continue;
                            }
                            lock (lockObjScan)
                            {
                                info.CurrentFile = tmpTarget.Item2;
                            }
                            // The worker blocks on the async scan using its own config.
                            ScanResult tmpResult = Scan.ScanSingleFile(tmpTarget.Item2, threadConfig).Result;

                            // Both Unknown and Malware are reported as threats; Trust and Clean
                            // results only advance the progress.
                            if (tmpResult.TargetVerdict == TargetVerdict.Unknown || tmpResult.TargetVerdict == TargetVerdict.Malware)
                            {
                                ThreatInfo threat = new ThreatInfo
                                {
                                    ItemType = ITEMTYPE.ITEM_FILE,
                                    CheckedItem = true,
                                    SelectedItem = false,
                                    NotProcessed = true,
                                    ThreatPath = tmpResult.Target,
                                    ThreatName = tmpResult.ThreatName,
                                    DetectEngine = tmpResult.Engine + "-" + tmpResult.SubEngineName,
                                    SelectedAction = info.Scan_DefaultAction
                                };

                                // The state is checked again after the scan, so a stop that
                                // arrives during a file's scan drops that detection instead of
                                // reporting it.
                                if (info.ScanProgressState < (int)ScanProgressState.Scanning || info.ScanProgressState > (int)ScanProgressState.Paused)
                                {
                                    break;
                                }
                                // ThreatCount and the list-view event are updated together under
                                // the lock, so handlers see one detection at a time.
                                lock (lockObjScan)
                                {
                                    info.ThreatCount += 1;
                                    UpdateListViewEvent(threat, null);
                                }
                                if (info.Scan_Log)
                                {
                                    LogsHelper.EnqueueNewEventDetailsTask(DateTime.Now, info.ScanGuid, LogType.ThreatDetected, threat);
                                }
                            }

                            if (info.ScanProgressState < (int)ScanProgressState.Scanning || info.ScanProgressState > (int)ScanProgressState.Paused)
                            {
                                break;
                            }
                            lock (lockObjScan)
                            {
                                info.FileCount = ++FILE_COUNT;
                                info.Progress = FILE_COUNT * 100 / TOT_FILE_COUNT;
                                // The taskbar event receives a fraction as its sender, for example
                                // 37 / 150 ≈ 0.247.
                                TaskbarProgUpdateEvent?.Invoke((double)FILE_COUNT / TOT_FILE_COUNT, null);
                            }
                        }
                    }
                }));
            }


            foreach (var i in tScanTask)
            {
                i?.Start();
            }

            // This loop polls once a second. On Stopped it cancels the token so that SearchFiles
            // returns early, and the IsCancellationRequested check makes it cancel only once.
            while (ScanSearchTask.ThreadState != ThreadState.Stopped || !tScanTask.All(i => i.ThreadState == ThreadState.Stopped))
            {
                if (info.ScanProgressState == (int)ScanProgressState.Stopped
                    && ScanSearchTask.IsAlive && !taskCancellationTokenSource.IsCancellationRequested)
                {
                    taskCancellationTokenSource.Cancel();
                }
                Thread.Sleep(1000);
            }

            // With no files found, no worker ever updates Progress, so the state is set to
            // Finished here so that the next wait can end.
            if (TOT_FILE_COUNT == 0)
            {
                info.ScanProgressState = (int)ScanProgressState.Finished;
            }

            // The wait ends when Progress is 100 or the state is Stopped or Finished; StopScan can
            // also end it by setting Stopped.
            while (!(info.Progress == 100 || info.ScanProgressState == (int)ScanProgressState.Stopped || info.ScanProgressState == (int)ScanProgressState.Finished))
            {
                Thread.Sleep(1000);
            }

            if (info.Scan_Log)
            {
                // The summary logged at the start with zero counts is updated with the final
                // totals. For a stopped scan, these are the counts reached before the stop.
                LogsHelper.EnqueueUpdateEventSetSummaryTask(info.ScanGuid, new ScanLogSummary { FileCount = FILE_COUNT, ScanType = info.Type, ThreatCount = info.ThreatCount });
            }

            GC.Collect();

            info.EndTime = DateTime.Now;
            info.Progress = 100;
            // The record ends in Finished even after a stop.
            info.ScanProgressState = (int)ScanProgressState.Finished;
            ScanFinishOrPauseEvent?.Invoke(null, null);
            TaskbarProgUpdateEvent?.Invoke(1.0, null);
            EnableProcessBtnEvent?.Invoke(null, null);
            // Clearing the single-subscriber events lets the next scan's UI attach new handlers
            // through the add accessors.
            ScanFinishOrPauseEvent = null;
            EnableProcessBtnEvent = null;
            UpdateListViewEvent = null;
        }

        /// <summary>
        /// Switches between Scanning and Paused and leaves every other state unchanged. A paused
        /// worker sleeps in one-second steps and raises the pause events until the state changes.
        /// </summary>
        public static void PauseOrResumeScan()
        {
            if (IdleForScan())
                return;
            switch (ScanInfo.scanInfo.ScanProgressState)
            {
                case (int)ScanProgressState.Scanning:
                    ScanInfo.scanInfo.ScanProgressState = (int)ScanProgressState.Paused;
                    break;
                case (int)ScanProgressState.Paused:
                    ScanInfo.scanInfo.ScanProgressState = (int)ScanProgressState.Scanning;
                    break;
            }
        }

        /// <summary>
        /// This only sets the state. Workers stop at their next state check, and ScanThread's wait
        /// loop then cancels the search.
        /// </summary>
        public static void StopScan()
        {
            if (IdleForScan())
                return;
            ScanInfo.scanInfo.ScanProgressState = (int)ScanProgressState.Stopped;
        }

        /// <summary>
        /// Adds files under filePath to the bag and raises totFileCount. searchedTargets is raised
        /// once per top-level call (step 0), and only after its whole tree is walked.
        /// </summary>
        private static void SearchFiles(ConcurrentBag<(int, string)> targetFileList, string filePath, int step, ref int searchedTargets, ref object lockObj, ref int totFileCount, CancellationToken cancellationToken)
        {
            if (cancellationToken.IsCancellationRequested) return;
            // Each pair of ? marks encloses a variable name, and the placeholder is replaced by
            // that variable's value: "?TEMP?\x" becomes the TEMP value followed by \x. An unpaired
            // trailing ? is left as it is. An unset variable yields null, and Replace then removes
            // the placeholder.
            if (filePath.Contains("?"))
            {
                List<string> tmpList = new List<string>();
                bool into = false;
                int intoPos = 0;
                char[] chars = filePath.ToCharArray();
                for (int pos = 0; pos < chars.Length; pos++)
                {
                    if (chars[pos] == '?')
                    {
                        into = !into;
                        if (into)
                        {
                            intoPos = pos;
                        }
                        else
                        {
                            tmpList.Add(filePath.Substring(intoPos + 1, pos - intoPos - 1));
                        }
                    }
                }
                filePath = tmpList.Aggregate(filePath, (current, i) => current.Replace("?" + i + "?", Environment.GetEnvironmentVariable(i)));
            }

            try
            {
                // A target that is itself a file is queued here. The path is then still tried as a
                // directory with a trailing backslash, which does not exist for a plain file.
                if (File.Exists(filePath))
                {
                    lock (lockObj)
                    {
                        totFileCount++;
                    }

                    targetFileList.Add(((int)TARGET_MIMETYPE.FILE, filePath));
                }
            }
            catch (Exception) { }

            if (!filePath.EndsWith(@"\")) { filePath += @"\"; }
            try
            {
                if (Directory.Exists(filePath))
                {
                    if (cancellationToken.IsCancellationRequested) return;
                    try
                    {
                        // An error while listing the files or subfolders of a folder is swallowed,
                        // so an unreadable folder is skipped instead of ending the search.
                        foreach (var i in Directory.GetFiles(filePath))
                        {
                            lock (lockObj)
                            {
                                totFileCount++;
                            }
                            targetFileList.Add(((int)TARGET_MIMETYPE.FILE, i));
                        }
                    }
                    catch (Exception) { }
                    if (cancellationToken.IsCancellationRequested) return;
                    try
                    {
                        foreach (var i in Directory.GetDirectories(filePath))
                        {
                            // The recursive call passes step + 1, so only the outermost call
                            // raises searchedTargets.
                            SearchFiles(targetFileList, i, step + 1, ref searchedTargets, ref lockObj, ref totFileCount, cancellationToken);
                        }
                    }
                    catch (Exception) { }
                }
            }
            catch (Exception) { }

            // An early return on cancellation skips this increment; workers then stop on the
            // Stopped state instead.
            if (step == 0)
            {
                lock (lockObj)
                {
                    searchedTargets++;
                }
            }
        }

        /// <summary>
        /// Returns the root names of ready drives: fixed drives always, and removable drives only
        /// when withRemovableDevice is true. Every other drive type is left out, and drives that
        /// are not ready, such as an empty card reader, are skipped.
        /// </summary>
        public static List<string> GetDeviceId(bool withRemovableDevice = false)
        {
            List<string> result = new List<string>();
            var driveInfos = DriveInfo.GetDrives();
            foreach (var driveInfo in driveInfos)
            {
                if (driveInfo.IsReady)
                {
                    switch (driveInfo.DriveType)
                    {
                        case DriveType.Removable:
                            if (withRemovableDevice)
                            {
                                //U盘
                                result.Add(driveInfo.Name);
                            }
                            break;
                        case DriveType.Fixed:
                            //硬盘（可能有多块）
                            result.Add(driveInfo.Name);
                            break;
                    }
                }
            }
            return result;
        }
    }
}
