/*
 * Produces one ScanResult for a file path by running a fixed sequence of early exits before
 * handing the file to the shared engine collection. Files that cannot be measured, large files
 * with a particular FI value, temporarily trusted paths, unhashable files, trust-listed files, one
 * fixed test hash and cached hashes all return without an engine scan. Otherwise the engines'
 * results are ranked by engine name and verdict. A "xave" Trust result is also cached under the
 * file's SHA-1, so later files with identical content return from the cache.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using XSecShared;
using XSecShared.EngineInterop;
using XSecShared.Utilities;

namespace PrisaTro
{
    public class Scan
    {
        /// <summary>
        /// Results built here carry FoundTime; results picked from the engine list are returned as
        /// the engines produced them. ScanAgent's worker threads call this and block on .Result.
        /// </summary>
        public static async System.Threading.Tasks.Task<ScanResult> ScanSingleFile(string FileName, EngineConfig engineConfig)
        {
            ScanResult result = new ScanResult() { Target = FileName, TargetType = TargetType.File, SolveMethod = SolveMethod.None };

            System.Text.StringBuilder sbFileSHA1 = null;
            long fileLength;
            FileInfo fi;
            // If creating the FileInfo or reading Length throws, for example for a missing file or
            // an invalid path, the file is reported Clean instead of failing the scan.
            try
            {
                fi = new FileInfo(FileName);
                fileLength = fi.Length;
            }
            catch (Exception)
            {
                result.TargetVerdict = TargetVerdict.Clean;
                result.FoundTime = DateTime.Now;
                return result;
            }

            // The value is kept and passed to engines.Scan later, so this call runs even for files
            // that end up trusted or cached.
            int totalFileTypeIndex = await BeldaLinNativeInterop.FI(FileName);

            // 5 * 1024 * 1024 is 5,242,880 bytes. A 6 MB file whose FI value is 0x1000 is reported
            // Clean without hashing, while a 6 MB file with any other value goes on.
            if (fileLength > 5 * 1024 * 1024 && totalFileTypeIndex == 0x1000)
            {
                result.TargetVerdict = TargetVerdict.Clean;
                result.FoundTime = DateTime.Now;
                return result;
            }

            // The temporary list is read while ReaderGuard holds App.TemporaryTrustListLock, and
            // returning inside the using still disposes the guard. The match is an exact,
            // case-sensitive comparison of the path as given.
            using (var readLocker = new ReaderGuard(App.TemporaryTrustListLock))
            {
                if (TemporaryTrustList.FilePath.Any(i => i == FileName))
                {
                    result.TargetVerdict = TargetVerdict.Trust;
                    result.FoundTime = DateTime.Now;
                    return result;
                }
            }
            // A failed hash is reported Clean, so every step below can rely on sbFileSHA1 having
            // been filled.
            if (!FileUtil.GetSHA1HashFromFile(FileName, ref sbFileSHA1))
            {
                result.TargetVerdict = TargetVerdict.Clean;
                result.FoundTime = DateTime.Now;
                return result;
            }
            var FileSHA1 = sbFileSHA1.ToString();


            if (TrustList.CheckFileTrustListItem(FileName, FileSHA1))
            {
                result.TargetVerdict = TargetVerdict.Trust;
                result.FoundTime = DateTime.Now;
                return result;
            }

            // This fixed hash is reported as a named detection without consulting the cache or the
            // engines.
            if (FileSHA1 == "3395856ce81f2b7382dee72602f798b642f14140") //EiCAR
            {
                result.FoundTime = DateTime.Now;
                result.TargetVerdict = TargetVerdict.Malware;
                result.ThreatName = "EiCAR-Test-File";
                result.Engine = "xave";
                result.SubEngineName = "classic";
                return result;
            }
            string CacheVerdict;
            // A cached value of "Clean" becomes Trust, and any other string is reported as Malware
            // under that string as the threat name.
            if ((CacheVerdict = FileCache.CheckFileCacheListItem(FileSHA1)) != null)
            {
                result.FoundTime = DateTime.Now;
                if (CacheVerdict == "Clean")
                {
                    result.TargetVerdict = TargetVerdict.Trust;
                }
                else
                {
                    result.TargetVerdict = TargetVerdict.Malware;
                    result.ThreatName = CacheVerdict;
                    result.Engine = "xave";
                    result.SubEngineName = "cache";
                }
                return result;
            }
            // Results are picked in a fixed priority: xave Trust, xave Malware, rame Trust, xave
            // Unknown, then any engine's Malware or Unknown. For example, if xave says Unknown and
            // rame says Trust, rame's Trust wins because it is checked first.
            var scanResult = await ScanAgent.engines.Scan(FileName, TargetType.File, totalFileTypeIndex, engineConfig);
            var tmpResult = scanResult.FirstOrDefault(i => i.Engine == "xave" && i.TargetVerdict == TargetVerdict.Trust);
            if (tmpResult != null && tmpResult.Engine != string.Empty)
            {
                // Only this outcome is written to the cache, so detections are rescanned every
                // time.
                await FileCache.AddFileCacheListItem(FileSHA1, "Clean");
                return tmpResult;
            }

            tmpResult = scanResult.FirstOrDefault(i => i.Engine == "xave" && i.TargetVerdict == TargetVerdict.Malware);
            if (tmpResult != null && tmpResult.Engine != string.Empty)
            {
                return tmpResult;
            }

            tmpResult = scanResult.FirstOrDefault(i => i.Engine == "rame" && i.TargetVerdict == TargetVerdict.Trust);
            if (tmpResult != null && tmpResult.Engine != string.Empty)
            {
                return tmpResult;
            }

            tmpResult = scanResult.FirstOrDefault(i => i.Engine == "xave" && i.TargetVerdict == TargetVerdict.Unknown);
            if (tmpResult != null && tmpResult.Engine != string.Empty)
            {
                return tmpResult;
            }

            tmpResult = scanResult.FirstOrDefault(i => (i.TargetVerdict == TargetVerdict.Malware || i.TargetVerdict == TargetVerdict.Unknown) && i.Engine != string.Empty);
            if (tmpResult != null && tmpResult.Engine != string.Empty)
            {
                return tmpResult;
            }
            // Nothing matched the priority list, which includes an empty result list, so the file
            // counts as Clean.
            result.TargetVerdict = TargetVerdict.Clean;
            result.FoundTime = DateTime.Now;
            return result;
        }
    }
}
