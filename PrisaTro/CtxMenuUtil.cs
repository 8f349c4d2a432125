/*
 * Adds and removes Explorer context-menu entries for all files and for folders under
 * HKEY_CLASSES_ROOT, each with a command subkey that launches PrisaTro.exe with the clicked path.
 */
using System;
using System.Text;
using Microsoft.Win32;

namespace PrisaTro
{
    public static class CtxMenuUtil
    {
        private const string FileCtxMenuPath = @"*\shell\X-Sec Malware Scanner";
        private const string FolderCtxMenuPath = @"folder\shell\X-Sec Malware Scanner";
        private const string CommandSubKey = @"\command";

        /// <summary>
        /// True when at least one of the two entries exists; the command subkeys are not checked.
        /// </summary>
        public static bool CheckCtxMenu()
        {
            using (var fileKey = Registry.ClassesRoot.OpenSubKey(FileCtxMenuPath))
            {
                using (var dirKey = Registry.ClassesRoot.OpenSubKey(FolderCtxMenuPath))
                {
                    return fileKey != null || dirKey != null;
                }
            }
        }

        /// <summary>
        /// Any registry failure, such as missing write access, returns false; a failure on the
        /// folder key leaves the file key already written.
        /// </summary>
        public static bool CreateCtxMenu()
        {
            try
            {
                CreateRegistryKey(FileCtxMenuPath, App.ProgramPath + @"PrisaTro.exe");
                CreateRegistryKey(FolderCtxMenuPath, App.ProgramPath + @"PrisaTro.exe");
                return true;
            }
            catch
            {
                return false;
            }
        }

        public static bool RemoveCtxMenu()
        {
            try
            {
                // Passing false makes a missing key no error, so removing absent entries still
                // returns true.
                Registry.ClassesRoot.DeleteSubKeyTree(FileCtxMenuPath, false);
                Registry.ClassesRoot.DeleteSubKeyTree(FolderCtxMenuPath, false);
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static void CreateRegistryKey(string path, string iconPath)
        {
            using (var key = Registry.ClassesRoot.CreateSubKey(path, true))
            {
                key.SetValue(null, App.GetString("CtxMenuDescription"), RegistryValueKind.String);
                key.SetValue("Icon", iconPath, RegistryValueKind.String);
                using (var commandKey = Registry.ClassesRoot.CreateSubKey(path + CommandSubKey, true))
                {
                    // The program path and %1 are each quoted, so paths with spaces arrive as one
                    // argument.
                    commandKey.SetValue(null, "\"" + App.ProgramPath + @"PrisaTro.exe"" ""%1""", RegistryValueKind.String);
                }
            }
        }
    }
}
