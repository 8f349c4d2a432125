using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System.Security.Cryptography;
using XSecShared.Utilities;

namespace PrisaTro
{
    #region 读取升级配置数据

    /// <summary>
    /// 读取配置信息: one entry of UpdateConfig.json, under the server name that Settings stores
    /// (Main or Mirror).
    /// </summary>
    public class UpdateConfig
    {
        public string UpdProgramFileInfoURL; //远程最新文件列表的URLstring
    }

    #endregion


    #region 升级数据内容类

    /// <summary>
    /// 升级内容类
    /// </summary>
    public class UpdateInfo
    {
        public FileCheckInfo[] Files;   //文件信息
        public string ReleaseDate;      //发布日期
        public string Version;          //版本
    }
    #endregion

    /// <summary>
    /// The stages of an update; each name is a key of the language files.
    /// </summary>
    public enum UpdateStage
    {
        UpdateStageIdle,
        UpdateStageChecking,
        UpdateStageDownloading,
        UpdateStageUpToDate,
        UpdateStageRestartRequired,
        UpdateStageFailed
    }

    #region 升级阶段信息类
    /// <summary>
    /// 升级阶段信息类
    /// </summary>
    public class UpdateStageInfo : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Shared instance, so bindings and the update code observe the same object.
        /// </summary>
        public static UpdateStageInfo updateStageInfo = new UpdateStageInfo();
        private int _iUpdateStage;
        public int iUpdateStage
        {
            get
            {
                return _iUpdateStage;
            }
            set
            {
                _iUpdateStage = value;
                // Notifies strUpdateStage rather than iUpdateStage because the displayed text
                // derives from it. The event is raised even when the value is unchanged.
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("strUpdateStage"));
            }
        }

        /// <summary>
        /// Stage number to UpdateStage name to localized string key. A number with no enum name
        /// yields a null key.
        /// </summary>
        public string strUpdateStage => App.GetString(Enum.GetName(typeof(UpdateStage), iUpdateStage));
        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    }
    #endregion

    #region 升级操作类 UpdateOperation

    /// <summary>
    /// One update: the file list from the chosen server, the files that differ, UpdateScript.bat
    /// that installs them at the next start, and one Update log entry.
    /// </summary>
    public static class UpdateOperation
    {
        private static readonly string UpdateConfigPath = App.ProgramPath + "UpdateConfig.json";
        /// <summary>
        /// Downloaded files wait here, under their FileDir, until UpdateScript.bat copies them
        /// into place.
        /// </summary>
        private static readonly string DownloadPath = App.ProgramPath + @"Update\";
        private static readonly HttpClient httpClient = new HttpClient();

        /// <summary>
        /// True when files were downloaded and UpdateScript.bat was written, so that the program
        /// must be restarted. A failure, such as a server that cannot be reached, ends in
        /// UpdateStageFailed and is logged, not thrown.
        /// </summary>
        public static async Task<bool> Update()
        {
            bool downloaded = false;
            string summary;
            try
            {
                UpdateStageInfo.updateStageInfo.iUpdateStage = (int)UpdateStage.UpdateStageChecking;
                var config = JsonConvert.DeserializeObject<Dictionary<string, UpdateConfig>>(File.ReadAllText(UpdateConfigPath))[Settings.XSecSettings.Update.Server];
                UpdateLogHelper.WriteLog(UpdateLogSeverity.Info, "File list", config.UpdProgramFileInfoURL);
                var updateInfo = JsonConvert.DeserializeObject<UpdateInfo>(await httpClient.GetStringAsync(config.UpdProgramFileInfoURL));
                UpdateLogHelper.WriteLog(UpdateLogSeverity.Info, "Latest version", updateInfo.Version + " (" + updateInfo.ReleaseDate + ")");

                var changedFiles = updateInfo.Files.Where(i => !HashMatches(Path.Combine(App.ProgramPath, i.FileDir ?? "", i.FileName), i.Hash)).ToList();
                if (changedFiles.Count == 0)
                {
                    UpdateLogHelper.WriteLog(UpdateLogSeverity.Info, "Up to date", updateInfo.Version);
                    UpdateStageInfo.updateStageInfo.iUpdateStage = (int)UpdateStage.UpdateStageUpToDate;
                    summary = "Up to date: " + updateInfo.Version;
                }
                else
                {
                    UpdateStageInfo.updateStageInfo.iUpdateStage = (int)UpdateStage.UpdateStageDownloading;
                    foreach (var file in changedFiles)
                    {
                        var downloadFile = Path.Combine(DownloadPath, file.FileDir ?? "", file.FileName);
                        Directory.CreateDirectory(Path.GetDirectoryName(downloadFile));
                        File.WriteAllBytes(downloadFile, await httpClient.GetByteArrayAsync(file.Url));
                        if (!HashMatches(downloadFile, file.Hash))
                        {
                            throw new InvalidDataException("The hash of " + file.Url + " does not match");
                        }
                        UpdateLogHelper.WriteLog(UpdateLogSeverity.Info, "Downloaded", file.Url);
                    }
                    WriteUpdateScript();
                    UpdateLogHelper.WriteLog(UpdateLogSeverity.Info, "UpdateScript.bat", "Written; the update is installed at the next start");
                    UpdateStageInfo.updateStageInfo.iUpdateStage = (int)UpdateStage.UpdateStageRestartRequired;
                    summary = string.Format("Downloaded {0} file(s) of version {1}", changedFiles.Count, updateInfo.Version);
                    downloaded = true;
                }
            }
            catch (Exception e)
            {
                UpdateLogHelper.WriteLog(UpdateLogSeverity.Error, "Update failed", e.Message);
                UpdateStageInfo.updateStageInfo.iUpdateStage = (int)UpdateStage.UpdateStageFailed;
                summary = "Update failed";
            }

            var guid = Guid.NewGuid().ToString();
            LogsHelper.EnqueueNewEventSetTask(DateTime.Now, guid, LogEventSetType.Update, summary);
            LogsHelper.EnqueueNewEventDetailsTask(DateTime.Now, guid, LogType.Additional, UpdateLogHelper.strUpdLog);
            UpdateLogHelper.CleanLog();
            return downloaded;
        }

        /// <summary>
        /// Missing or unreadable files never match.
        /// </summary>
        private static bool HashMatches(string path, string hash)
        {
            StringBuilder sb = null;
            return FileUtil.GetSHA1HashFromFile(path, ref sb) && string.Equals(sb.ToString(), hash, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// App runs the script at the next start and exits. The script waits for PrisaTro.exe to
        /// end, copies the downloaded files into place, leaves update.mark, so that the next start
        /// removes the script instead of running it again, and starts PrisaTro.exe.
        /// </summary>
        private static void WriteUpdateScript()
        {
            var programDir = App.ProgramPath.TrimEnd('\\');
            var downloadDir = DownloadPath.TrimEnd('\\');
            File.WriteAllText(App.ProgramPath + "UpdateScript.bat", string.Join("\r\n",
                "@echo off",
                ":wait",
                "tasklist /FI \"IMAGENAME eq PrisaTro.exe\" | find /I \"PrisaTro.exe\" > nul",
                "if not errorlevel 1 (",
                "    timeout /t 1 /nobreak > nul",
                "    goto wait",
                ")",
                $"xcopy \"{downloadDir}\" \"{programDir}\" /E /Y /I > nul",
                $"rmdir /S /Q \"{downloadDir}\"",
                $"type nul > \"{programDir}\\update.mark\"",
                $"start \"\" \"{programDir}\\PrisaTro.exe\"",
                ""));
        }
    }

    #endregion
}
