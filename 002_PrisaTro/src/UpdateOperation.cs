using System;
using System.Text;
using System.Windows;
using Newtonsoft.Json;
using System.Security.Cryptography;
using XSecShared.Utilities;

namespace PrisaTro
{
    #region 读取升级配置数据

    /// <summary>
    /// 读取配置信息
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
}
