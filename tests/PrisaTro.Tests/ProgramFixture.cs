using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using XSecShared.Utilities;
using Xunit;

namespace PrisaTro.Tests
{
    /// <summary>
    /// The program's classes hold static state, so their tests run one after another.
    /// </summary>
    [CollectionDefinition("Program")]
    public class ProgramCollection : ICollectionFixture<ProgramFixture>
    {
    }

    /// <summary>
    /// Starts the program's non-WPF part in App.ProgramPath as App's startup does, with a stand-in
    /// virus database that names the sample.
    /// </summary>
    public class ProgramFixture
    {
        public const string Eicar = @"X5O!P%@AP[4\PZX54(P^)7CC)7}$EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*";
        public const string Sample = "PrisaTro test sample";

        public ProgramFixture()
        {
            Environment.CurrentDirectory = App.ProgramPath;
            Directory.CreateDirectory("rame");
            File.WriteAllText(@"rame\malware.rmd", "# test database\n2026.12.14.01\n" + Sha1(NewFile("sample", Sample)) + " Test.Sample\n");

            Settings.GetProgramSettings();
            Assert.Equal(0, TrustList.ReadFileTrustList());
            Assert.Equal(0, FileCache.ReadFileCacheList());
            Assert.True(ScanAgent.InitEngine());
            Assert.True(VersionInfo.GetVersionInfo());
            LogsHelper.Init();
        }

        public static string NewFile(string name, string content)
        {
            File.WriteAllText(App.ProgramPath + name, content);
            return App.ProgramPath + name;
        }

        public static string Sha1(string path)
        {
            StringBuilder sb = null;
            Assert.True(FileUtil.GetSHA1HashFromFile(path, ref sb));
            return sb.ToString();
        }

        /// <summary>
        /// Reads under LogsHelper's write lock, as LogViewerWindow does, until the queue has saved
        /// what is awaited.
        /// </summary>
        public static T WaitForLog<T>(Func<T> read, Func<T, bool> done)
        {
            for (var start = DateTime.Now; ; Thread.Sleep(100))
            {
                T value;
                using (new WriterGuard(LogsHelper.DataBaseLock))
                {
                    value = read();
                }
                if (done(value) || DateTime.Now - start > TimeSpan.FromSeconds(20))
                {
                    return value;
                }
            }
        }
    }

    /// <summary>
    /// A custom scan started as the main window starts one: counts reset, the three handlers
    /// subscribed, ScanThread on its own thread.
    /// </summary>
    public class ScanRun
    {
        public readonly List<ThreatInfo> Threats = new List<ThreatInfo>();
        public bool ResolveEnabled;
        private readonly Thread thread;

        public ScanRun(params string[] targets)
        {
            ScanInfo.scanInfo.Progress = 0;
            ScanInfo.scanInfo.FileCount = 0;
            ScanInfo.scanInfo.ThreatCount = 0;
            Assert.True(ScanAgent.SetScanInfo((int)ScanMode.CustomScan, targets.Select(i => ((int)TARGET_MIMETYPE.FILE, i)).ToArray()));
            ScanAgent.OnUpdateListView += (sender, e) => { lock (Threats) Threats.Add((ThreatInfo)sender); };
            ScanAgent.OnScanFinishOrPause += (sender, e) => { };
            ScanAgent.OnEnableProcessBtn += (sender, e) => ResolveEnabled = true;
            thread = new Thread(() => ScanAgent.ScanThread(ScanInfo.scanInfo));
            thread.Start();
        }

        /// <summary>
        /// Waits for ScanThread to return and leaves the program idle, as the main window does;
        /// gives the scan's guid.
        /// </summary>
        public string Finish()
        {
            Assert.True(thread.Join(TimeSpan.FromMinutes(1)), "ScanThread did not return");
            var guid = ScanInfo.scanInfo.ScanGuid;
            ScanInfo.scanInfo.ScanGuid = "";
            return guid;
        }
    }
}
