/*
 * Runs whole scans and single-file scans against the program state that the fixture sets up.
 * ScanRun starts ScanThread with handlers that collect threats, and the tests then read the counts
 * in ScanInfo.scanInfo, the static engines list, the file cache and the trust list. The "Program"
 * collection runs these tests one after another with the other collection tests, because all of
 * this state is static. Each test that adds a trust entry, an engine, a setting change or a
 * renamed table undoes it in finally, so later tests see the fixture's state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using PrisaTro.Models;
using XSecShared;
using XSecShared.Engine;
using XSecShared.EngineInterop;
using Xunit;
using static PrisaTro.Tests.ProgramFixture;

namespace PrisaTro.Tests
{
    [Collection("Program")]
    public class ScanTests
    {
        [Fact]
        public async Task CustomScanReportsEicarAndTheDatabaseSampleButNotCleanTrustedOrMissingFiles()
        {
            var eicar = NewFile("scan-eicar.com", Eicar);
            var sample = NewFile("scan-sample.exe", Sample);
            var trusted = NewFile("scan-trusted.com", Eicar);
            // The trusted file holds the same bytes as the eicar file. Its absence from the
            // threats therefore comes from the trust list, not from its content.
            Assert.True(await TrustList.AddFileTrustListItem(trusted));
            try
            {
                var scan = new ScanRun(eicar, sample, NewFile("scan-clean.txt", "clean"), trusted, App.ProgramPath + "scan-missing.exe");
                // While the first scan is still under way, a second SetScanInfo is refused.
                Assert.False(ScanAgent.SetScanInfo((int)ScanMode.CustomScan, new[] { ((int)TARGET_MIMETYPE.FILE, eicar) }));
                scan.Finish();

                // OrderBy on a bool sorts false first, so the eicar threat comes before the
                // sample. The sample is found through the database that the fixture wrote.
                Assert.Equal(new[] { (eicar, "EiCAR-Test-File", "xave-classic"), (sample, "Test.Sample", "rame-lame") },
                    scan.Threats.OrderBy(i => i.ThreatPath != eicar).Select(i => (i.ThreatPath, i.ThreatName, i.DetectEngine)));
                Assert.All(scan.Threats, i => Assert.True(i.CheckedItem && i.NotProcessed && i.SelectedAction == Settings.XSecSettings.Scan.DefaultAction));
                // Five targets give a FileCount of 4 and two threats. Progress ends at 100 with
                // the state Finished.
                Assert.Equal((4, 2, 100, (int)ScanProgressState.Finished), (ScanInfo.scanInfo.FileCount, ScanInfo.scanInfo.ThreatCount, ScanInfo.scanInfo.Progress, ScanInfo.scanInfo.ScanProgressState));
                Assert.True(scan.ResolveEnabled);
            }
            finally
            {
                // Removing the entry by path and hash in finally keeps the trust list from
                // affecting later scans.
                await TrustList.RemoveFileTrustListItem(trusted, Sha1(trusted));
            }
        }

        /// <summary>
        /// Paused at the tenth file and stopped at the twentieth, from the progress event that the
        /// workers raise for each file.
        /// </summary>
        [Fact]
        public void PausedScanCountsNoFileAndStoppedScanEndsBeforeAllFilesAreCounted()
        {
            Directory.CreateDirectory(App.ProgramPath + "many");
            var files = Enumerable.Range(0, 2000).Select(i => NewFile("many/" + i + ".txt", i.ToString())).ToArray();
            // Runs for each counted file on a worker thread. At a count of 10 it pauses the scan,
            // and at 20, which is reached only after the test resumes it, it stops the scan.
            EventHandler<EventArgs> onProgress = (sender, e) =>
            {
                if (ScanInfo.scanInfo.FileCount == 10)
                {
                    ScanAgent.PauseOrResumeScan();
                }
                else if (ScanInfo.scanInfo.FileCount == 20)
                {
                    ScanAgent.StopScan();
                }
            };
            ScanAgent.TaskbarProgUpdateEvent += onProgress;
            try
            {
                var scan = new ScanRun(files);
                // The test waits for Paused, then allows 500 ms for files already in progress to
                // finish. It then checks that the count does not move over the next 1.5 s.
                Assert.True(SpinWait.SpinUntil(() => ScanInfo.scanInfo.ScanProgressState == (int)ScanProgressState.Paused, TimeSpan.FromSeconds(20)));
                Thread.Sleep(500);
                var pausedCount = ScanInfo.scanInfo.FileCount;
                Thread.Sleep(1500);
                Assert.Equal(pausedCount, ScanInfo.scanInfo.FileCount);

                // Resuming lets the count reach 20, where the handler stops the scan. A final
                // count from 20 up to one less than the 2000 files shows the stop ended the scan
                // early.
                ScanAgent.PauseOrResumeScan();
                scan.Finish();
                Assert.InRange(ScanInfo.scanInfo.FileCount, 20, files.Length - 1);
            }
            finally
            {
                // The handler is attached to a static event, so it must be detached or it would
                // pause later scans at 10 files.
                ScanAgent.TaskbarProgUpdateEvent -= onProgress;
                Directory.Delete(App.ProgramPath + "many", true);
            }
        }

        /// <summary>
        /// Reports Malware first with no engine name, then from another engine.
        /// </summary>
        private class UnnamedThenOtherEngine : IEngine
        {
            /// <summary>
            /// Both results are Malware, and the test expects "Test.Other", so a result with an
            /// empty engine name is passed over in favour of the named one.
            /// </summary>
            public Task<IEnumerable<ScanResult>> Scan(string file, TargetType targetType, int fileTypeIndex, EngineConfig config)
            {
                return Task.FromResult<IEnumerable<ScanResult>>(new[]
                {
                    new ScanResult { Target = file, TargetVerdict = TargetVerdict.Malware, ThreatName = "Test.Unnamed", Engine = "" },
                    new ScanResult { Target = file, TargetVerdict = TargetVerdict.Malware, ThreatName = "Test.Other", Engine = "other" }
                });
            }
        }

        [Fact]
        public async Task CachedVerdictIsUsedUntilTheCacheIsClearedAndTheSampleIsCleanWithoutTheRisingEngine()
        {
            var file = NewFile("verdict-cached.txt", "cached");
            // With the file's hash in the cache, ScanSingleFile reports the cached name with
            // engine "xave" and sub-engine "cache", although the content is harmless.
            Assert.True(await FileCache.AddFileCacheListItem(Sha1(file), "Test.Cached"));
            var cached = await Scan.ScanSingleFile(file, ScanAgent.engineConfigs[0]);
            Assert.Equal((TargetVerdict.Malware, "Test.Cached", "xave", "cache"), (cached.TargetVerdict, cached.ThreatName, cached.Engine, cached.SubEngineName));

            // After the cache is cleared, the same file scans as Clean and the cache reads back
            // zero entries.
            Assert.True(await FileCache.RemoveAllFileCacheListItem());
            Assert.Equal(TargetVerdict.Clean, (await Scan.ScanSingleFile(file, ScanAgent.engineConfigs[0])).TargetVerdict);
            Assert.Equal(0, FileCache.ReadFileCacheList());

            var engine = new UnnamedThenOtherEngine();
            // The engines list is static, so the extra engine is removed in finally.
            ScanAgent.engines.Add(engine);
            try
            {
                Assert.Equal("Test.Other", (await Scan.ScanSingleFile(file, ScanAgent.engineConfigs[0])).ThreatName);
            }
            finally
            {
                ScanAgent.engines.Remove(engine);
            }

            // With RavGenericScan set to 0, the database sample is no longer reported. The setting
            // is put back to 1 afterwards.
            Settings.Set("Engine", "RavGenericScan", 0);
            try
            {
                var scan = new ScanRun(NewFile("verdict-sample.exe", Sample));
                scan.Finish();
                Assert.Empty(scan.Threats);
            }
            finally
            {
                Settings.Set("Engine", "RavGenericScan", 1);
            }
        }

        /// <summary>
        /// A save that fails, here because the table is briefly renamed away, is not written by
        /// the next one.
        /// </summary>
        [Fact]
        public async Task FailedCacheEntryIsNotSavedWithTheNextOne()
        {
            using (var db = new FileCacheDbContext())
            {
                // Renaming the table away makes the next save fail. The rename back sits in
                // finally so the table is restored even if the assertion fails.
                db.Database.ExecuteSqlRaw("ALTER TABLE FileCacheTables RENAME TO FileCacheTablesAway");
                try
                {
                    Assert.False(await FileCache.AddFileCacheListItem("failed", "Test.Failed"));
                }
                finally
                {
                    db.Database.ExecuteSqlRaw("ALTER TABLE FileCacheTablesAway RENAME TO FileCacheTables");
                }
            }
            try
            {
                // The next add saves only its own entry: one row is read back, and a lookup of
                // "failed" gives null.
                Assert.True(await FileCache.AddFileCacheListItem("saved", "Test.Saved"));
                Assert.Equal(1, FileCache.ReadFileCacheList());
                Assert.Equal((null, "Test.Saved"), (FileCache.CheckFileCacheListItem("failed"), FileCache.CheckFileCacheListItem("saved")));
            }
            finally
            {
                // The cache is emptied so later tests start with no cached verdicts.
                await FileCache.RemoveAllFileCacheListItem();
            }
        }
    }
}
