/*
 * Runs UpdateOperation.Update against a local HttpListener, with UpdateConfig.json written into
 * the program folder so that Main and Mirror point at loopback ports. The test checks which paths
 * were requested, where the download lands, the stage left in UpdateStageInfo and the Update log
 * entry saved after each run. LastUpdateLog polls the log until a summary beyond the earlier count
 * and its Additional detail are both saved.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Xunit;
using static PrisaTro.Tests.ProgramFixture;

namespace PrisaTro.Tests
{
    [Collection("Program")]
    public class UpdateTests
    {
        private static int FreePort()
        {
            // Port 0 lets the system choose a free port, which is read and then released for the
            // caller to use.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// The newest Update log entry, once its Additional detail is saved: its summary and that
        /// detail.
        /// </summary>
        private static (string, string) LastUpdateLog(int countBefore)
        {
            return WaitForLog(() =>
            {
                // While the count of Update summaries still equals countBefore, no new entry
                // exists, so (null, null) is returned and polling goes on. The summary and the
                // detail are both stored as JSON strings.
                var summaries = LogsHelper.Log.LogsSummaries.Where(i => i.Type == (int)LogEventSetType.Update).OrderBy(i => i.Id).ToList();
                var detail = summaries.Count == countBefore ? null
                    : LogsHelper.Log.LogsDetails.FirstOrDefault(i => i.Guid == summaries.Last().Guid && i.Type == (int)LogType.Additional);
                return detail == null ? (null, null) : (JsonConvert.DeserializeObject<string>(summaries.Last().Summary), JsonConvert.DeserializeObject<string>(detail.Content));
            }, i => i.Item1 != null);
        }

        private static int UpdateLogCount()
        {
            // A done test that is always true makes this a single read under the log lock.
            return WaitForLog(() => LogsHelper.Log.LogsSummaries.Count(i => i.Type == (int)LogEventSetType.Update), i => true);
        }

        /// <summary>
        /// Mirror is served on loopback; Main names a port where nothing listens.
        /// </summary>
        [Fact]
        public async Task UpdateDownloadsOnlyChangedFilesFromTheChosenServerAndLogsFailures()
        {
            var port = FreePort();
            // HttpListener prefixes must end with '/'.
            var url = "http://127.0.0.1:" + port + "/";
            File.WriteAllText(App.ProgramPath + "UpdateConfig.json", JsonConvert.SerializeObject(new Dictionary<string, UpdateConfig>
            {
                ["Main"] = new UpdateConfig { UpdProgramFileInfoURL = "http://127.0.0.1:" + FreePort() + "/files.json" },
                ["Mirror"] = new UpdateConfig { UpdProgramFileInfoURL = url + "files.json" }
            }));
            // same.txt stays on disk with a matching hash. changed.txt is hashed and then deleted,
            // so it alone differs from the list and is downloaded.
            var same = NewFile("same.txt", "same");
            var changed = NewFile("changed.txt", "new");
            var served = new Dictionary<string, string>
            {
                ["/files.json"] = JsonConvert.SerializeObject(new UpdateInfo
                {
                    Version = "2.0",
                    ReleaseDate = "2026-12-14",
                    Files = new[]
                    {
                        new FileCheckInfo { FileDir = "", FileName = "same.txt", Hash = Sha1(same), Url = url + "same.txt" },
                        new FileCheckInfo { FileDir = "data", FileName = "changed.txt", Hash = Sha1(changed), Url = url + "changed.txt" }
                    }
                }),
                ["/same.txt"] = "same",
                ["/changed.txt"] = "new"
            };
            File.Delete(changed);
            var requested = new List<string>();
            using var server = new HttpListener();
            server.Prefixes.Add(url);
            server.Start();
            // The server runs in the background, records each requested path and answers with the
            // matching body.
            _ = Task.Run(async () =>
            {
                while (server.IsListening)
                {
                    var context = await server.GetContextAsync();
                    requested.Add(context.Request.Url.AbsolutePath);
                    var body = Encoding.UTF8.GetBytes(served[context.Request.Url.AbsolutePath]);
                    context.Response.OutputStream.Write(body);
                    context.Response.Close();
                }
            });
            try
            {
                var logCount = UpdateLogCount();
                Settings.Set("Update", "Server", "Mirror");
                Assert.True(await UpdateOperation.Update());
                // Only the file list and changed.txt are fetched. The file lands under Update\data
                // as its FileDir says, an UpdateScript.bat is written, and the stage is
                // RestartRequired.
                Assert.Equal(new[] { "/files.json", "/changed.txt" }, requested);
                Assert.Equal("new", File.ReadAllText(Path.Combine(App.ProgramPath + @"Update\", "data", "changed.txt")));
                Assert.True(File.Exists(App.ProgramPath + "UpdateScript.bat"));
                Assert.Equal((int)UpdateStage.UpdateStageRestartRequired, UpdateStageInfo.updateStageInfo.iUpdateStage);
                var (summary, detail) = LastUpdateLog(logCount);
                // The summary names one downloaded file and the list's version.
                Assert.Equal("Downloaded 1 file(s) of version 2.0", summary);
                Assert.Contains("Downloaded: " + url + "changed.txt", detail);

                Settings.Set("Update", "Server", "Main");
                // Through Main, Update returns false, leaves the stage at Failed and logs "Update
                // failed".
                Assert.False(await UpdateOperation.Update());
                Assert.Equal((int)UpdateStage.UpdateStageFailed, UpdateStageInfo.updateStageInfo.iUpdateStage);
                (summary, detail) = LastUpdateLog(logCount + 1);
                Assert.Equal("Update failed", summary);
                Assert.Contains("Update failed", detail);
            }
            finally
            {
                // Main is set again so later tests see the server the fixture uses.
                Settings.Set("Update", "Server", "Main");
            }
        }
    }
}
