/*
 * Binds the settings page's combo boxes and check boxes to values read from Settings.XSecSettings,
 * and writes each user change back through Settings.Set. The constructor attaches item sources,
 * fills the lists and sets the initial selections and check states before it subscribes the
 * selection and check handlers, so those first assignments do not write back. A language change
 * swaps merged resource dictionary 0, rebuilds every list caption, raises RefreshPageContentEvent
 * and regenerates an existing context menu. Check boxes pass their Tag as the setting key within
 * the Engine or Scan section.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

using XSecShared;

namespace PrisaTro
{
    /// <summary>
    /// SettingsPage.xaml 的交互逻辑
    /// </summary>
    public partial class SettingsPage : Page
    {
        /// <summary>
        /// Pairs a stored setting value with its displayed caption. Only Name raises
        /// PropertyChanged, so a caption can be retranslated in place while Value stays fixed after
        /// construction.
        /// </summary>
        public class SettingInfo : System.ComponentModel.INotifyPropertyChanged
        {
            private string _name = "";

            public SettingInfo(string Value, string Name)
            {
                this.Value = Value;
                this.Name = Name;
            }
            public string Value { get; }
            public string Name
            {
                get { return _name; }
                set
                {
                    _name = value;
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("Name"));
                }
            }
            public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        }
        /// <summary>
        /// Each list backs one combo box, which shows Name and uses Value as its SelectedValue.
        /// </summary>
        readonly ObservableCollection<SettingInfo> LanguageList = new ObservableCollection<SettingInfo>();
        readonly ObservableCollection<SettingInfo> GeneralCloseActionList = new ObservableCollection<SettingInfo>();

        readonly ObservableCollection<SettingInfo> ScanDefaultActionList = new ObservableCollection<SettingInfo>();

        readonly ObservableCollection<SettingInfo> UpdateServerList = new ObservableCollection<SettingInfo>();

        public SettingsPage()
        {
            InitializeComponent();

            CmbSettingGeneralLang.ItemsSource = LanguageList;
            CmbSettingGeneralLang.DisplayMemberPath = nameof(SettingInfo.Name);
            CmbSettingGeneralLang.SelectedValuePath = nameof(SettingInfo.Value);

            CmbSettingGeneralCloseAction.ItemsSource = GeneralCloseActionList;
            CmbSettingGeneralCloseAction.DisplayMemberPath = nameof(SettingInfo.Name);
            CmbSettingGeneralCloseAction.SelectedValuePath = nameof(SettingInfo.Value);

            CmbSettingScanDefaultAction.ItemsSource = ScanDefaultActionList;
            CmbSettingScanDefaultAction.DisplayMemberPath = nameof(SettingInfo.Name);
            CmbSettingScanDefaultAction.SelectedValuePath = nameof(SettingInfo.Value);

            CmbSettingUpdateServer.ItemsSource = UpdateServerList;
            CmbSettingUpdateServer.DisplayMemberPath = nameof(SettingInfo.Name);
            CmbSettingUpdateServer.SelectedValuePath = nameof(SettingInfo.Value);

            // Shows the update period as whole hours; the int cast truncates, so a 1.5-hour period
            // appears as 1.
            TbxSettingUpdateFreq.Text = ((int)Settings.XSecSettings.Update.Period.TotalHours).ToString();

            // Lists and check states are filled before the handlers below are attached, so these
            // initial values are not written back to Settings.
            RefreshListsValue();
            InitCheckboxStatus();

            CmbSettingGeneralLang.SelectionChanged += CmbSettingGeneralLang_SelectionChanged;
            CbSettingEngineXSecHeurScan.Checked += CbEngine_Checked;
            CbSettingEngineXSecHeurScan.Unchecked += CbEngine_UnChecked;
            CbSettingEngineRavGenericScan.Checked += CbEngine_Checked;
            CbSettingEngineRavGenericScan.Unchecked += CbEngine_UnChecked;
            CbSettingEngineRavCloudScan.Checked += CbEngine_Checked;
            CbSettingEngineRavCloudScan.Unchecked += CbEngine_UnChecked;
            CbSettingScanLog.Checked += CbScan_Checked;
            CbSettingScanLog.Unchecked += CbScan_UnChecked;
            CbSettingScanBackup.Checked += CbScan_Checked;
            CbSettingScanBackup.Unchecked += CbScan_UnChecked;
            CmbSettingGeneralCloseAction.SelectionChanged += CmbSettingGeneralCloseAction_SelectionChanged;
            CmbSettingScanDefaultAction.SelectionChanged += CmbSettingScanDefaultAction_SelectionChanged;
            CmbSettingUpdateServer.SelectionChanged += CmbSettingUpdateServer_SelectionChanged;
        }

        /// <summary>
        /// Rebuilds every combo box's items in the current language and reselects the stored
        /// values; it runs at start-up and again after each language change.
        /// </summary>
        private void RefreshListsValue()
        {
            UpdateLanguageList();

            // Clearing and refilling a list resets its selection. The handlers ignore the null
            // SelectedValue this produces, and the SelectedValue assignments at the end restore
            // the stored choice.
            UpdateList(GeneralCloseActionList,
             new SettingInfo[]
             {
               new SettingInfo("0", App.GetString("SettingsPageItemGeneralCloseAction0")),
               new SettingInfo("1", App.GetString("SettingsPageItemGeneralCloseAction1")),
             }
            );

            UpdateList(ScanDefaultActionList,
             new SettingInfo[]
             {
               new SettingInfo("0", App.GetString("SettingsPageItemScanDefaultAction0")),
               new SettingInfo("1", App.GetString("SettingsPageItemScanDefaultAction1")),
             }
            );

            UpdateList(UpdateServerList,
             new SettingInfo[]
             {
               new SettingInfo("Main", App.GetString("SettingsPageItemUpdateServerMain")),
               new SettingInfo("Mirror", App.GetString("SettingsPageItemUpdateServerMirror")),
             }
            );

            CmbSettingGeneralLang.SelectedValue = Settings.XSecSettings.Common.Language;
            // Close action and default action are stored as numbers, so they are turned into
            // strings to match the string Values "0" and "1".
            CmbSettingGeneralCloseAction.SelectedValue = Settings.XSecSettings.Common.CloseAction.ToString();
            CmbSettingScanDefaultAction.SelectedValue = Settings.XSecSettings.Scan.DefaultAction.ToString();
            CmbSettingUpdateServer.SelectedValue = Settings.XSecSettings.Update.Server;
        }

        /// <summary>
        /// Unlike the other lists, the language list is updated in place. Existing items only get a
        /// new Name, so the selected language item is not removed while the language box's own
        /// handler is running. An item is added only for a code not yet present.
        /// </summary>
        private void UpdateLanguageList()
        {
            foreach (var lang in new[]
                {
                    new { Code = "en_US", Key = "SettingsPageItemGeneralLanguageEnUs" },
                    new { Code = "zh_CN", Key = "SettingsPageItemGeneralLanguageZhCn" },
                    new { Code = "zh_TW", Key = "SettingsPageItemGeneralLanguageZhTw" },
                    new { Code = "fr_FR", Key = "SettingsPageItemGeneralLanguageFrFr" },
                    new { Code = "de_DE", Key = "SettingsPageItemGeneralLanguageDeDe" },
                    new { Code = "tr_TR", Key = "SettingsPageItemGeneralLanguageTrTr" },
                }
            )
            {
                var curItem = LanguageList.FirstOrDefault(i => i.Value == lang.Code);
                if (curItem != null)
                {
                    curItem.Name = App.GetString(lang.Key);
                }
                else
                {
                    LanguageList.Add(new SettingInfo(lang.Code, App.GetString(lang.Key)));
                }
            }
        }

        /// <summary>
        /// Replaces the whole contents with the given items, keeping their order.
        /// </summary>
        private void UpdateList(ObservableCollection<SettingInfo> list, SettingInfo[] items)
        {
            list.Clear();
            foreach (var item in items)
            {
                list.Add(item);
            }
        }

        /// <summary>
        /// Engine and Scan flags are read into IsChecked; the check handlers write them back as 1
        /// or 0.
        /// </summary>
        private void InitCheckboxStatus()
        {
            CbSettingEngineXSecHeurScan.IsChecked = Settings.XSecSettings.Engine.XSecHeurScan;
            CbSettingEngineRavGenericScan.IsChecked = Settings.XSecSettings.Engine.RavGenericScan;
            CbSettingEngineRavCloudScan.IsChecked = Settings.XSecSettings.Engine.RavCloudScan;
            CbSettingScanLog.IsChecked = Settings.XSecSettings.Scan.Log;
            CbSettingScanBackup.IsChecked = Settings.XSecSettings.Scan.BackupBeforeResolve;
        }

        /// <summary>
        /// Raised with a null sender and null arguments after a language change, so subscribers can
        /// reload their own text.
        /// </summary>
        public event EventHandler<EventArgs> RefreshPageContentEvent;
        private void CmbSettingGeneralLang_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (CmbSettingGeneralLang.SelectedValue == null)
            {
                return;
            }

            // The setting is stored first because the URI below is built from
            // Settings.XSecSettings.Common.Language; for example, zh_CN loads
            // Languages\zh_CN.xaml. That dictionary replaces merged dictionary 0 before
            // RefreshListsValue rebuilds the captions.
            Settings.Set("Common", "Language", (string)CmbSettingGeneralLang.SelectedValue);
            Application.Current.Resources.MergedDictionaries[0] = new ResourceDictionary()
            {
                Source = new Uri($"Languages\\{Settings.XSecSettings.Common.Language}.xaml", UriKind.Relative),
            };
            RefreshListsValue();
            RefreshPageContentEvent?.Invoke(null, null);

            // 更新右键菜单
            if (CtxMenuUtil.CheckCtxMenu())
            {
                // The menu is recreated only when CheckCtxMenu reports one, so an absent menu is
                // not added by a language change.
                CtxMenuUtil.CreateCtxMenu();
            }
        }
        /// <summary>
        /// The button stays disabled after a failed clear and is re-enabled only when
        /// RemoveAllFileCacheListItem reports success.
        /// </summary>
        private async void BtnSettingGeneralFileCache_Click(object sender, RoutedEventArgs e)
        {
            BtnSettingGeneralFileCache.IsEnabled = false;

            var success = await FileCache.RemoveAllFileCacheListItem();

            BtnSettingGeneralFileCache.IsEnabled = success;
        }
        private void BtnSettingGeneralCtxMenuAdd_Click(object sender, RoutedEventArgs e)
        {
            CtxMenuUtil.CreateCtxMenu();
        }
        private void BtnSettingGeneralCtxMenuRemove_Click(object sender, RoutedEventArgs e)
        {
            CtxMenuUtil.RemoveCtxMenu();
        }

        /// <summary>
        /// The three engine check boxes share this handler. Each one's Tag names its key in the
        /// Engine section, and unchecking stores 0.
        /// </summary>
        private void CbEngine_UnChecked(object sender, RoutedEventArgs e)
        {
            var settingItem = (sender as XSecControls.XSecCheckBox).Tag.ToString();
            Settings.Set("Engine", settingItem, 0);
        }
        /// <summary>
        /// Checking stores 1 under the key named by the check box's Tag.
        /// </summary>
        private void CbEngine_Checked(object sender, RoutedEventArgs e)
        {
            var settingItem = (sender as XSecControls.XSecCheckBox).Tag.ToString();
            Settings.Set("Engine", settingItem, 1);
        }
        /// <summary>
        /// The same Tag-as-key scheme for the Scan section, shared by the log and backup check
        /// boxes; unchecking stores 0.
        /// </summary>
        private void CbScan_UnChecked(object sender, RoutedEventArgs e)
        {
            var settingItem = (sender as XSecControls.XSecCheckBox).Tag.ToString();
            Settings.Set("Scan", settingItem, 0);
        }

        /// <summary>
        /// Checking stores 1 in the Scan section.
        /// </summary>
        private void CbScan_Checked(object sender, RoutedEventArgs e)
        {
            var settingItem = (sender as XSecControls.XSecCheckBox).Tag.ToString();
            Settings.Set("Scan", settingItem, 1);
        }

        /// <summary>
        /// A null value arrives while the list is being cleared. Otherwise the string Value is
        /// parsed back to the integer the setting stores, so "1" becomes 1.
        /// </summary>
        private void CmbSettingGeneralCloseAction_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (CmbSettingGeneralCloseAction.SelectedValue == null)
            {
                return;
            }
            if (!int.TryParse(CmbSettingGeneralCloseAction.SelectedValue.ToString(), out int value))
            {
                return;
            }
            Settings.Set("Common", "CloseAction", value);
        }
        /// <summary>
        /// Same null check and parse as the close action, stored under Scan.DefaultAction.
        /// </summary>
        private void CmbSettingScanDefaultAction_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (CmbSettingScanDefaultAction.SelectedValue == null)
            {
                return;
            }
            if (!int.TryParse(CmbSettingScanDefaultAction.SelectedValue.ToString(), out int value))
            {
                return;
            }
            Settings.Set("Scan", "DefaultAction", value);
        }
        /// <summary>
        /// Stores the string Value, "Main" or "Mirror", unchanged.
        /// </summary>
        private void CmbSettingUpdateServer_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (CmbSettingUpdateServer.SelectedValue == null)
            {
                return;
            }
            Settings.Set("Update", "Server", (string)CmbSettingUpdateServer.SelectedValue);
        }
        /// <summary>
        /// Non-numeric or empty text, or more hours than a TimeSpan holds, is ignored, so a
        /// half-typed value keeps the previous period. Other parsed values are stored unchecked,
        /// including 0 and negative numbers.
        /// </summary>
        private void TbxSettingUpdateFreq_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Widening to long keeps Math.Abs from throwing on int.MinValue.
            if (!int.TryParse(TbxSettingUpdateFreq.Text, out int value) || Math.Abs((long)value) > TimeSpan.MaxValue.TotalHours)
            {
                return;
            }
            // For example, the text 24 stores a one-day period.
            Settings.Set("Update", "Period", TimeSpan.FromHours(value));
        }
    }
}
