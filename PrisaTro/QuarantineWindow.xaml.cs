/*
 * Shows quarantine records in a WPF window and lets the user recover or delete the checked ones.
 * Each ".bin" file in Quarantine.QuarantineDir is read through Quarantine.LoadFileInfo and wrapped
 * in a QuarantineGridInfo row bound to the list view. Recover and Delete take a snapshot of the
 * checked rows, process them on a worker task that reports progress through the Dispatcher, and
 * then reload the list. GetInstance hands out one shared window, which Window_Closing clears.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using XSecShared.Utilities;

namespace PrisaTro
{
    /// <summary>
    /// One list row: wraps a record's metadata and carries the row's check box state.
    /// </summary>
    public class QuarantineGridInfo : INotifyPropertyChanged
    {
        private bool _checkedItem;
        public QuarantineInfo _quarantineInfo;

        public QuarantineGridInfo(QuarantineInfo quarantineInfo, bool checkedItem)
        {
            _quarantineInfo = quarantineInfo;
            _checkedItem = checkedItem;
        }

        /// <summary>
        /// Null metadata fields are shown as "Undefined".
        /// </summary>
        public string Value2FilePath => _quarantineInfo.FileName ?? "Undefined";
        public string Value2ThreatName => _quarantineInfo.ThreatName ?? "Undefined";
        public string Value2QuarantineTime => _quarantineInfo.QuarantineTime ?? "Undefined";

        public bool CheckedItem
        {
            get => _checkedItem;
            set
            {
                _checkedItem = value;
                // Raising the event lets select all and deselect all update the bound check boxes.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("CheckedItem"));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }

    /// <summary>
    /// QuarantineWindow.xaml 的交互逻辑
    /// </summary>
    public partial class QuarantineWindow : Window
    {
        /// <summary>
        /// Shared window; cleared on closing, so the next GetInstance builds a new one.
        /// </summary>
        public static QuarantineWindow instanceQuarantineWindow;
        private readonly ObservableCollection<QuarantineGridInfo> _objQuarantineGridInfo = new ObservableCollection<QuarantineGridInfo>();
        private static readonly object _instanceLock = new object();

        public QuarantineWindow()
        {
            InitializeComponent();
            LvQuarantineView.ItemsSource = _objQuarantineGridInfo;
            // The list is filled once on the UI thread and then again on a new thread; each load
            // clears the collection first.
            GetQuarantineFileList();
            new Thread(GetQuarantineFileList).Start();
        }

        /// <summary>
        /// Double-checked locking: the lock is taken only while no instance exists.
        /// </summary>
        public static QuarantineWindow GetInstance()
        {
            //GetInstance单例模式
            if (instanceQuarantineWindow == null)
            {
                lock (_instanceLock)
                {
                    if (instanceQuarantineWindow == null)
                        instanceQuarantineWindow = new QuarantineWindow();
                }
            }

            return instanceQuarantineWindow;
        }

        //点击界面顶部空隙，拖动窗体
        private void DP_Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            OnMouseLeftButtonDown(e);
            DragMove();
        }

        //窗口右上角 X号按钮
        private void Img_Close_Btn_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Close();
        }

        //窗口右上角 —号按钮
        private void Img_Min_Btn_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// All collection changes go through Dispatcher.Invoke, so this runs both on the UI thread
        /// and on a worker thread.
        /// </summary>
        private void GetQuarantineFileList()
        {
            Dispatcher.Invoke(() => { _objQuarantineGridInfo.Clear(); });

            try
            {
                DirectoryInfo dirInfo = new DirectoryInfo(Quarantine.QuarantineDir);

                var fileInfos = dirInfo.EnumerateFiles("*.bin");
                foreach (var file in fileInfos)
                {
                    // The file name without ".bin" is the record id.
                    var fileQuarantineInfo = Quarantine.LoadFileInfo(Path.GetFileNameWithoutExtension(file.FullName),
                        Quarantine.QuarantineDir);
                    // Records that fail to parse are left out of the list.
                    if (fileQuarantineInfo != null)
                    {
                        Dispatcher.Invoke(() =>
                        {
                            _objQuarantineGridInfo.Add(new QuarantineGridInfo(fileQuarantineInfo, false));
                        });
                    }
                }
            }
            catch (Exception)
            {
                // ignored
            }
        }

        private void Btn_SelectAll_OnClick(object sender, RoutedEventArgs e)
        {
            foreach (var i in _objQuarantineGridInfo)
            {
                i.CheckedItem = true;
            }
        }

        private void Btn_DeselectAll_OnClick(object sender, RoutedEventArgs e)
        {
            foreach (var i in _objQuarantineGridInfo)
            {
                i.CheckedItem = false;
            }
        }

        private async void Btn_Recover_OnClick(object sender, RoutedEventArgs e)
        {
            LvQuarantineView.IsEnabled = false;
            ProgressLabel.Content = "0 %";
            ProgressView.Value = 0;
            Progress.Visibility = Visibility.Visible;

            // The checked items are captured on the UI thread before the task starts, so the
            // worker never enumerates the bound collection.
            var list = _objQuarantineGridInfo
                .Where(i => i.CheckedItem == true)
                .Select(i => i._quarantineInfo).ToList();

            await Task.Run(async () =>
            {
                for (var i = 0; i < list.Count; i++)
                {
                    // WPF controls can only be read on their own thread, so the check box is
                    // queried through the Dispatcher.
                    if (Dispatcher.Invoke(() => CbQuarantineAddTrustListWhenRecover.IsChecked) == true)
                        await TrustList.AddFileTrustListItem(list[i].FileName, list[i].FileSHA1);

                    // The bool result is ignored; a record that fails to recover stays on disk and
                    // shows again after the reload.
                    Quarantine.Recover(list[i].FileId, Quarantine.QuarantineDir);
                    Dispatcher.Invoke(() =>
                    {
                        // Progress is taken before the current item counts and uses integer
                        // division: with 4 items it shows 0, 25, 50 and 75, and the bar is hidden
                        // at the end.
                        ProgressView.Value = i * 100 / list.Count;
                        ProgressLabel.Content =
                            $"{Math.Round((double)(i * 100 / list.Count), 1, MidpointRounding.AwayFromZero)} %";
                    });
                }
            }).ContinueWith(o =>
            {
                // The continuation runs on a pool thread whatever the task's outcome, so the
                // reload and re-enabling go back through the Dispatcher.
                Dispatcher.Invoke(() =>
                {
                    GetQuarantineFileList();
                    LvQuarantineView.IsEnabled = true;
                    Progress.Visibility = Visibility.Hidden;
                });
            });
        }

        private void Btn_Delete_OnClick(object sender, RoutedEventArgs e)
        {
            LvQuarantineView.IsEnabled = false;
            ProgressLabel.Content = "0 %";
            ProgressView.Value = 0;
            Progress.Visibility = Visibility.Visible;

            var list = _objQuarantineGridInfo
                .Where(i => i.CheckedItem == true)
                .Select(i => i._quarantineInfo).ToList();

            // Same flow as recover, but the task is not awaited, so the handler returns at once.
            Task.Run(() =>
            {
                for (var i = 0; i < list.Count; i++)
                {
                    Quarantine.Delete(list[i].FileId, Quarantine.QuarantineDir);
                    Dispatcher.Invoke(() =>
                    {
                        ProgressView.Value = i * 100 / list.Count;
                        ProgressLabel.Content =
                            $"{Math.Round((double)(i * 100 / list.Count), 1, MidpointRounding.AwayFromZero)} %";
                    });
                }
            }).ContinueWith(o =>
            {
                Dispatcher.Invoke(() =>
                {
                    GetQuarantineFileList();
                    LvQuarantineView.IsEnabled = true;
                    Progress.Visibility = Visibility.Hidden;
                });
            });
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Drops the shared reference so a closed window is never handed out again.
            instanceQuarantineWindow = null;
        }
    }
}
