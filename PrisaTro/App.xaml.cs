/*
 * Startup runs in a fixed order. It records any command-line paths in ScanLists.dat, then exits if
 * another instance holds the named mutex, then handles a pending update script. Next it loads
 * settings and the language dictionary, then the trust list, file cache, scan engine and version
 * info. If any of these loads fails, it shows a message and exits with -1. Only after all of that
 * does it refresh the context menu and start the log writer.
 */
using System;
using System.Text;
using System.Windows;
using Microsoft.Win32;
using System.Security.Policy;
using System.Threading;
using System.IO;
using System.Diagnostics;
using XSecShared.Utilities;
using System.IO.Packaging;

namespace PrisaTro
{
    /// <summary>
    /// App.xaml 的交互逻辑
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Always ends in a backslash, so file names can be appended to it directly.
        /// </summary>
        public static readonly string ProgramPath = AppDomain.CurrentDomain.BaseDirectory.EndsWith("\\") ? AppDomain.CurrentDomain.BaseDirectory : AppDomain.CurrentDomain.BaseDirectory + "\\";  //程序运行目录
        private static bool bSucceed;
        /// <summary>
        /// bSucceed comes out true only when this process created the named mutex; the mutex stays
        /// referenced by this static field, so a later launch sees false.
        /// </summary>
        private static Mutex mutex = new Mutex(true,"BeldaLinMS_GUI_Instance",out bSucceed);
        public static ReaderWriterLockSlim TrustListLock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);
        public static ReaderWriterLockSlim FileCacheLock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);
        public static ReaderWriterLockSlim TemporaryTrustListLock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);

        /// <summary>
        /// Reads from the first merged dictionary, which holds the language strings only after
        /// startup has cleared the list and added them; a missing key yields null and the ToString
        /// call throws.
        /// </summary>
        public static string GetString(string key)
        {
            return Application.Current.Resources.MergedDictionaries[0][key].ToString();
        }
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            Environment.CurrentDirectory = ProgramPath;
            if (e.Args?.Length != 0)
            {
                StringBuilder sb = new StringBuilder();
                foreach (var arg in e.Args)
                {
                    sb.AppendLine(arg);
                }
                string readBuffer = string.Empty;
                try
                {
                    if (File.Exists(ProgramPath + "ScanLists.dat"))
                    {
                        readBuffer = File.ReadAllText(ProgramPath + "ScanLists.dat");
                    }
                }
                catch { }
                // This runs before the single-instance check, so a launch that exits there still
                // leaves its arguments, one per line, appended after the file's existing contents;
                // a failed read starts from an empty buffer instead.
                File.WriteAllText(ProgramPath + "ScanLists.dat", readBuffer + "\n" + sb.ToString());
            }
            if (!bSucceed)
            {
                Environment.Exit(0);
            }
            // With the mark present, both the mark and the script are deleted, so the check below
            // finds no script and startup goes on.
            if (File.Exists(ProgramPath + "update.mark"))
            {
                File.Delete(ProgramPath + "update.mark");
                File.Delete(ProgramPath + "UpdateScript.bat");
            }
            // A script without a mark is started in place of the program, and the queued scan
            // paths are discarded before exiting.
            if (File.Exists(ProgramPath + "UpdateScript.bat"))
            {
                Process.Start(ProgramPath + "UpdateScript.bat");
                FileUtil.DeleteFile(ProgramPath + "ScanLists.dat");
                Environment.Exit(0);
            }
            Settings.GetProgramSettings();
            Application.Current.Resources.MergedDictionaries.Clear();
            ResourceDictionary langRd;
            try
            {
                langRd = new ResourceDictionary();
                langRd.Source = new Uri("Languages\\" + Settings.XSecSettings.Common.Language + ".xaml", UriKind.Relative);
            }
            catch (Exception)
            {
                langRd = new ResourceDictionary();
                langRd.Source = new Uri("Languages\\en_US.xaml", UriKind.Relative);
                Settings.Set("Common", "Language", "en_US");
            }
            Application.Current.Resources.MergedDictionaries.Add(langRd);
            // The || short-circuits, so a failed trust list skips loading the file cache; each
            // failure path here also deletes ScanLists.dat.
            if (TrustList.ReadFileTrustList() == -1 || FileCache.ReadFileCacheList() ==-1)
            {
                MessageBox.Show(GetString("DbLoadError"), GetString("Error"), MessageBoxButton.OK, MessageBoxImage.Error);
                FileUtil.DeleteFile(ProgramPath + "ScanLists.dat");
                Environment.Exit(-1);
            }
            if (!ScanAgent.InitEngine())
            {
                MessageBox.Show(GetString("EngineLoadError"), GetString("Error"), MessageBoxButton.OK, MessageBoxImage.Error);
                FileUtil.DeleteFile(ProgramPath + "ScanLists.dat");
                Environment.Exit(-1);
            }
            if (!VersionInfo.GetVersionInfo())
            {
                MessageBox.Show(GetString("ConfigLoadError"), GetString("Error"), MessageBoxButton.OK, MessageBoxImage.Error);
                FileUtil.DeleteFile(ProgramPath + "ScanLists.dat");
                Environment.Exit(-1);
            }
            // Runs only when either entry already exists, rewriting both so their description and
            // command use the current program path.
            if (CtxMenuUtil.CheckCtxMenu())
            {
                CtxMenuUtil.CreateCtxMenu();
            }
            LogsHelper.Init();
        }
    }
}
