/*
 * Drives the quarantine, the scan and update log, and the trust list through their static classes
 * in the fixture's program folder. The quarantine test isolates a file, takes its id from the .bin
 * name, then recovers or deletes it. The log tests run a scan with ScanRun, enqueue details and
 * poll LogsHelper through WaitForLog, because the queue saves in the background. The trust test
 * adds, exports, removes, imports and prunes one entry.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using PrisaTro.Models;
using XSecShared.Utilities;
using Xunit;
using static PrisaTro.Tests.ProgramFixture;

namespace PrisaTro.Tests
{
    /// <summary>
    /// The quarantine, the log viewer and the trust list, through the classes their windows call.
    /// </summary>
    [Collection("Program")]
    public class ToolboxTests
    {
        /// <summary>
        /// The quarantine file is named with '\', so on Linux it lies in ProgramPath itself; its id
        /// is what follows the last '\' or separator, as QuarantineWindow takes it.
        /// </summary>
        private static string Isolate(string file)
        {
            // Every .bin in the folder tree is searched, and only the one whose loaded info names
            // this file is kept, so files left by other tests do not match.
            Assert.True(Quarantine.Isolate(file, "Test.Threat", Quarantine.QuarantineDir));
            return Directory.GetFiles(App.ProgramPath, "*.bin", SearchOption.AllDirectories)
                .Select(i => Path.GetFileNameWithoutExtension(i).Split('\\').Last())
                .Single(i => Quarantine.LoadFileInfo(i, Quarantine.QuarantineDir)?.FileName == file);
        }

        [Fact]
        public void QuarantineEncryptsTheFileAwayAndRecoversOrDeletesIt()
        {
            var file = NewFile("quarantined.exe", Sample);
            var sha1 = Sha1(file);
            var id = Isolate(file);
            // The path is built with '\' in the same way as the quarantine file name, so it
            // resolves on both platforms.
            var bin = Quarantine.QuarantineDir + "\\" + id + ".bin";
            Assert.False(File.Exists(file));
            // The sample text does not appear in the .bin when read as text, so the stored content
            // is transformed.
            Assert.DoesNotContain(Sample, File.ReadAllText(bin));
            var info = Quarantine.LoadFileInfo(id, Quarantine.QuarantineDir);
            Assert.Equal((file, "Test.Threat", sha1, (long)Sample.Length), (info.FileName, info.ThreatName, info.FileSHA1, info.FileSize));

            // Recovering restores the original content and removes the .bin.
            Assert.True(Quarantine.Recover(id, Quarantine.QuarantineDir));
            Assert.Equal(Sample, File.ReadAllText(file));
            Assert.False(File.Exists(bin));

            id = Isolate(file);
            // After a delete, no info loads for that id, and recovering an unknown id gives false.
            Assert.True(Quarantine.Delete(id, Quarantine.QuarantineDir));
            Assert.Null(Quarantine.LoadFileInfo(id, Quarantine.QuarantineDir));
            Assert.False(Quarantine.Recover("unknown", Quarantine.QuarantineDir));
        }

        [Fact]
        public void ScanLogHoldsTheSummaryAndEachDetailAsTheLogViewerReadsThem()
        {
            var quarantined = NewFile("log-quarantined.com", Eicar);
            var deleted = NewFile("log-deleted.com", Eicar);
            var scan = new ScanRun(quarantined, deleted);
            var guid = scan.Finish();

            // Resolved as the main window resolves, quarantined or deleted, and logged.
            Assert.True(Quarantine.Isolate(quarantined, "EiCAR-Test-File", Quarantine.QuarantineDir));
            // The scan's guid ties these details to the scan's log entry.
            LogsHelper.EnqueueNewEventDetailsTask(DateTime.Now, guid, LogType.ThreatQuarantined, scan.Threats.Single(i => i.ThreatPath == quarantined));
            Assert.True(FileUtil.KillLockedProcessesAndDeleteFile(deleted));
            LogsHelper.EnqueueNewEventDetailsTask(DateTime.Now, guid, LogType.ThreatDeleted, scan.Threats.Single(i => i.ThreatPath == deleted));

            // Five details are awaited: one ScanInformation, two ThreatDetected from the scan, and
            // the deleted and quarantined entries enqueued here.
            var details = WaitForLog(() => LogsHelper.Log.LogsDetails.Where(i => i.Guid == guid).ToList(), i => i.Count == 5);
            var summary = WaitForLog(() => LogsHelper.Log.LogsSummaries.Single(i => i.Guid == guid), i => true);
            Assert.Equal((int)LogEventSetType.Scan, summary.Type);
            var counts = JsonConvert.DeserializeObject<ScanLogSummary>(summary.Summary);
            Assert.Equal(((int)ScanMode.CustomScan, 2, 2), (counts.ScanType, counts.FileCount, counts.ThreatCount));

            // The details are sorted by LogType value, so the test checks which types were saved,
            // not the order they were written in.
            Assert.Equal(new[] { LogType.ScanInformation, LogType.ThreatDetected, LogType.ThreatDetected, LogType.ThreatDeleted, LogType.ThreatQuarantined },
                details.Select(i => (LogType)i.Type).OrderBy(i => i));
            var info = JsonConvert.DeserializeObject<ScanInfo>(details.Single(i => i.Type == (int)LogType.ScanInformation).Content);
            Assert.Equal(new[] { quarantined, deleted }, info.ScanTarget.Select(i => i.Item2));
            // "log-deleted" sorts before "log-quarantined", and Distinct merges each file's
            // detected entry with its resolved entry.
            Assert.Equal(new[] { deleted, quarantined }, details.Where(i => i.Type != (int)LogType.ScanInformation)
                .Select(i => JsonConvert.DeserializeObject<ThreatInfo>(i.Content).ThreatPath).Distinct().OrderBy(i => i));
        }

        /// <summary>
        /// A flush that fails, here because the details table is briefly renamed away, leaves the
        /// queue logging what comes after it.
        /// </summary>
        [Fact]
        public void FailedLogFlushDoesNotStopLogging()
        {
            // The test waits until the clean scan's single detail is saved, so the rename affects
            // only the entry enqueued next.
            var guid = new ScanRun(NewFile("log-flush.txt", "clean")).Finish();
            WaitForLog(() => LogsHelper.Log.LogsDetails.Count(i => i.Guid == guid), i => i == 1);
            using (var db = new LogDbContext())
            {
                db.Database.ExecuteSqlRaw("ALTER TABLE LogsDetails RENAME TO LogsDetailsAway");
                LogsHelper.EnqueueNewEventDetailsTask(DateTime.Now, guid, LogType.ThreatDeleted, "failed");
                // The 3 seconds give the queue time to try the flush while the table is missing.
                Thread.Sleep(3000);
                db.Database.ExecuteSqlRaw("ALTER TABLE LogsDetailsAway RENAME TO LogsDetails");
            }
            LogsHelper.EnqueueNewEventDetailsTask(DateTime.Now, guid, LogType.ThreatQuarantined, "saved");
            // Only ScanInformation and ThreatQuarantined are saved, so the entry whose flush
            // failed is not written later, and logging goes on.
            Assert.Equal(new[] { LogType.ScanInformation, LogType.ThreatQuarantined },
                WaitForLog(() => LogsHelper.Log.LogsDetails.Where(i => i.Guid == guid).Select(i => (LogType)i.Type).ToList(), i => i.Count > 1));
        }

        [Fact]
        public async Task TrustListEntryIsAddedDeletedAndBroughtBackByImportingTheExport()
        {
            var file = NewFile("trusted.exe", "trusted");
            var sha1 = Sha1(file);
            var export = App.ProgramPath + "export.db";
            Assert.True(await TrustList.AddFileTrustListItem(file));
            try
            {
                Assert.True(TrustList.CheckFileTrustListItem(file, sha1));
                Assert.True(TrustList.ExportTrustList(export));
                Assert.True(await TrustList.RemoveFileTrustListItem(file, sha1));
                Assert.False(TrustList.CheckFileTrustListItem(file, sha1));

                // Importing the export brings back one entry, and a file that is not a trust list
                // gives -1.
                Assert.Equal(1, await TrustList.ImportTrustList(export));
                Assert.True(TrustList.CheckFileTrustListItem(file, sha1));
                Assert.Equal(-1, await TrustList.ImportTrustList(NewFile("not-a-trust-list.txt", "text")));

                File.Delete(file);
                // Once the file is deleted, one entry is pruned and the list reads zero entries.
                Assert.Equal(1, await TrustList.RemoveInvalidFileTrustListItem());
                Assert.False(TrustList.CheckFileTrustListItem(file, sha1));
                Assert.Equal(0, TrustList.ReadFileTrustList());
            }
            finally
            {
                // Removing the entry again in finally covers a failure before the removals above.
                await TrustList.RemoveFileTrustListItem(file, sha1);
            }
        }
    }
}
