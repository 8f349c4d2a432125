/*
 * Collects update log lines in one static string, each holding the local time, the severity name,
 * a title and content, until CleanLog empties it.
 */
using System;

namespace PrisaTro
{
    public enum UpdateLogSeverity
    {
        Info,
        Error
    }

    #region 自动更新日志类 UpdateLogHelper

    /// <summary>
    /// 自动更新日志类
    /// </summary>
    static class UpdateLogHelper
    {
        public static string strUpdLog = "";    //自动更新日志

        /// <summary>
        /// 将日志添加到自动更新日志
        /// </summary>
        /// <param name="severity">日志严重程度</param>
        /// <param name="title">日志标题</param>
        /// <param name="content">日志内容</param>
        public static void WriteLog(UpdateLogSeverity severity, string title, string content)
        {
            // Each call appends one line of the form "yyyy/MM/dd HH:mm:ss [Error] title: content"
            // ending in "\n", with the severity written by its enum name.
            strUpdLog += string.Format("{0:yyyy/MM/dd HH:mm:ss} [{1}] {2}: {3}\n", DateTime.Now, Enum.GetName(typeof(UpdateLogSeverity), severity), title, content);
        }
        /// <summary>
        /// 清空自动更新日志
        /// </summary>
        public static void CleanLog()
        {
            strUpdLog = "";
        }
    }
    #endregion

}
