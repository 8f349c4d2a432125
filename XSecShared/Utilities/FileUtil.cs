using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace XSecShared.Utilities
{
    public static class FileUtil
    {
        /// <summary>
        /// On success sb holds only the file's SHA-1 as 40 lower-case hex digits; a null builder
        /// is replaced. False when the file cannot be read, and sb is then left as it was.
        /// </summary>
        public static bool GetSHA1HashFromFile(string path, ref StringBuilder sb)
        {
            byte[] hash;
            try
            {
                // Files that another program holds open for writing are still read.
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    hash = SHA1.HashData(stream);
                }
            }
            catch (Exception)
            {
                return false;
            }
            sb ??= new StringBuilder();
            sb.Clear().Append(Convert.ToHexStringLower(hash));
            return true;
        }

        /// <summary>
        /// Whether the file is gone afterwards.
        /// </summary>
        public static bool DeleteFile(string path)
        {
            try
            {
                File.Delete(path);
                return !File.Exists(path);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// When the first delete fails, every process that has the file loaded as its program or
        /// as one of its modules is ended, and the delete is tried once more.
        /// </summary>
        public static bool KillLockedProcessesAndDeleteFile(string path)
        {
            if (DeleteFile(path))
            {
                return true;
            }
            var fullPath = Path.GetFullPath(path);
            foreach (var process in Process.GetProcesses())
            {
                try
                {
                    if (process.Modules.Cast<ProcessModule>().Any(i => string.Equals(i.FileName, fullPath, StringComparison.OrdinalIgnoreCase)))
                    {
                        process.Kill();
                        process.WaitForExit(5000);
                    }
                }
                catch (Exception)
                {
                    // Processes that cannot be inspected or have already ended are passed over.
                }
                finally
                {
                    process.Dispose();
                }
            }
            return DeleteFile(path);
        }
    }
}
