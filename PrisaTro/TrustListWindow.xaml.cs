/*
 * Shows the trust list in a window kept to one instance at a time, whose list view is bound to a
 * local observable collection mirroring TrustList.ObjFileTrustList. The constructor registers
 * Refresh as TrustList.UpdateAction, so every change made through TrustList starts a background
 * thread that syncs the collection: first adding entries it lacks, then dropping ones no longer in
 * the list, with each change to the collection made on the UI thread through the Dispatcher. The
 * buttons add, delete, import and export through TrustList, and closing clears both the instance
 * and the callback.
 */
using Ookii.Dialogs.Wpf;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using XSecShared.Utilities;

namespace PrisaTro
{
    #region TrustListWindow

    /// <summary>
    /// 受信任列表
    /// </summary>
    public partial class TrustListWindow : Window
    {
        /// <summary>
        /// 受信任列表实例
        /// </summary>
        public static TrustListWindow? instanceTrustListWindow;
        /// <summary>
        /// Guards the second null check in GetInstance, so two callers cannot both create a window.
        /// </summary>
        private static readonly object _instanceLock = new object();
        /// <summary>
        /// 加载锁
        /// </summary>
        private readonly object _loadingLock = new object();

        /// <summary>
        /// Bound as the list view's ItemsSource, so it is changed only inside Dispatcher.Invoke, on
        /// the UI thread.
        /// </summary>
        private readonly ObservableCollection<FileTrustInfo> _fileTrustInfos = new ObservableCollection<FileTrustInfo>();

        /// <summary>
        /// 构造函数
        /// </summary>
        public TrustListWindow()
        {
            InitializeComponent();
            LvTrustListView.ItemsSource = _fileTrustInfos;
            // This assignment replaces any earlier callback, so only the latest window receives
            // TrustList updates.
            TrustList.UpdateAction = Refresh;
            Refresh();
        }

        /// <summary>
        /// 拖拽
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DP_Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            // DragMove moves the borderless window while the left button stays down on the header.
            this.DragMove();
        }

        /// <summary>
        /// 关闭窗口
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Img_Close_Btn_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// 最小化窗口
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Img_Min_Btn_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// 刷新列表
        /// </summary>
        private void Refresh()
        {
            // Each refresh gets its own thread; _loadingLock in RestoreList makes overlapping
            // refreshes run one after another.
            Thread thRestore = new Thread(RestoreList);
            thRestore.Start();
        }
        /// <summary>
        /// Creates the window on first call; after Window_Closing sets the field to null, the next
        /// call creates a new one.
        /// </summary>
        public static TrustListWindow GetInstance()
        {
            if(instanceTrustListWindow is null)
            {
                lock(_instanceLock)
                {
                    if (instanceTrustListWindow is null) instanceTrustListWindow = new();
                }
            }
            return instanceTrustListWindow;
        }

        /// <summary>
        /// 添加受信任文件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void Btn_Add_OnClick(object sender, RoutedEventArgs e)
        {
            StringBuilder sbFileSHA1 = new StringBuilder();
            VistaOpenFileDialog OpenFileDialog = new VistaOpenFileDialog() { Multiselect = true };
            // With DereferenceLinks off, choosing a shortcut adds the shortcut file itself rather
            // than its target.
            OpenFileDialog.DereferenceLinks = false;
            OpenFileDialog.CheckPathExists = true;
            OpenFileDialog.CheckFileExists = true;
            OpenFileDialog.ValidateNames = true;


            if (OpenFileDialog.ShowDialog() == true)
            {
                string[] fileNames = OpenFileDialog.FileNames;
                // Files are handled one after another: each hash and add runs on a pool thread and
                // is awaited before the next, so the shared builder is never used twice at once.
                // Files that cannot be hashed are skipped without notice.
                foreach (string fileName in fileNames)
                {
                    await Task.Run(async () =>
                    {
                        if (FileUtil.GetSHA1HashFromFile(fileName, ref sbFileSHA1))
                        {
                            await TrustList.AddFileTrustListItem(fileName, sbFileSHA1.ToString());
                        }
                    });
                }
            }
        }

        /// <summary>
        /// 删除选中项
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void Btn_Delete_OnClick(object sender, RoutedEventArgs e)
        {
            // Only the single selected item is removed; with nothing selected nothing happens, and
            // the result of the removal is ignored.
            FileTrustInfo? item = (FileTrustInfo?)LvTrustListView.SelectedItem;
            if(item is not null)
            {
                await TrustList.RemoveFileTrustListItem(item.FilePath, item.FileSHA1);
            }
        }

        /// <summary>
        /// 导入
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void Btn_Import_OnClick(object sender, RoutedEventArgs e)
        {
            VistaOpenFileDialog OpenFileDialog = new VistaOpenFileDialog() { Multiselect = false };
            OpenFileDialog.CheckPathExists = true;
            OpenFileDialog.CheckFileExists = true;
            OpenFileDialog.ValidateNames = true;

            if (OpenFileDialog.ShowDialog() == true)
            {
                int ImportCount = await TrustList.ImportTrustList(OpenFileDialog.FileName);
                // -1 is the failure value from ImportTrustList; 0 rows still counts as success and
                // is reported as such.
                if (ImportCount == -1) MessageBox.Show(App.GetString("TrustListWindowImportFailed"), App.GetString("Warning"), MessageBoxButton.OK, MessageBoxImage.Warning);
                else
                {
                    MessageBox.Show(string.Format(App.GetString("TrustListWindowImportSuccess"), ImportCount), App.GetString("Notice"), MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
        }

        /// <summary>
        /// 导出
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Btn_Export_OnClick(object sender, RoutedEventArgs e)
        {
            VistaSaveFileDialog SaveFileDialog = new VistaSaveFileDialog() { CreatePrompt = false, OverwritePrompt = true };
            SaveFileDialog.CheckPathExists = true;
            SaveFileDialog.ValidateNames = true;
            SaveFileDialog.AddExtension = true;
            // With AddExtension on, a name typed without an extension is saved with ".db" added.
            SaveFileDialog.DefaultExt = "db";

            if (SaveFileDialog.ShowDialog() == true)
            {
                if (TrustList.ExportTrustList(SaveFileDialog.FileName))
                {
                    MessageBox.Show(App.GetString("TrustListWindowExportSuccess"), App.GetString("Notice"), MessageBoxButton.OK,
                    MessageBoxImage.Information);
                }
                else MessageBox.Show(App.GetString("TrustListWindowExportFailed"), App.GetString("Warning"), MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// 窗口关闭时
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Clearing both lets GetInstance build a fresh window and stops later TrustList
            // changes from refreshing this closed one.
            instanceTrustListWindow = null;
            TrustList.UpdateAction = null;
        }

        /// <summary>
        /// 线程异步刷新受信任列表记录
        /// </summary>
        private void RestoreList()
        {
            lock (_loadingLock)
            {
                // The reader lock is held across every Dispatcher.Invoke, each of which waits for
                // the UI thread, so list writers wait until this pass ends; entries already shown,
                // by path and hash, are not added twice.
                using (new ReaderGuard(App.TrustListLock))
                {
                    foreach (FileTrustInfo item in TrustList.ObjFileTrustList)
                        this.Dispatcher.Invoke(() =>
                        {
                            if (!_fileTrustInfos.Any(i => i.FilePath == item.FilePath && i.FileSHA1 == item.FileSHA1))
                            {
                                _fileTrustInfos.Add(item);
                            }
                        });
                }
                this.Dispatcher.Invoke(() =>
                {
                    // The loop runs backwards so RemoveAt does not shift entries not yet visited;
                    // the reader lock is taken per entry.
                    for (int i = _fileTrustInfos.Count - 1; i >= 0; i--)
                    {
                        using (new ReaderGuard(App.TrustListLock))
                        {
                            if (!TrustList.ObjFileTrustList.Any(j => j.FilePath == _fileTrustInfos[i].FilePath && j.FileSHA1 == _fileTrustInfos[i].FileSHA1))
                            {
                                _fileTrustInfos.RemoveAt(i);
                            }
                        }
                    }
                });
            }
        }
    }

    #endregion TrustListWindow
}
