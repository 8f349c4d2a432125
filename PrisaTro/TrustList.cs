/*
 * Keeps a list of trusted files, each a path paired with a SHA-1 hash, both in a database file
 * reached through one shared TrustListDbContext and in the in-memory ObjFileTrustList that lookups
 * read. Changes write the database and the list under App.TrustListLock, then call UpdateAction so
 * a subscriber can redraw. ReadFileTrustList rebuilds the list from the database, while
 * CheckFileTrustListItem answers from the list alone, so it sees only what was loaded or added
 * since. Import feeds another database file's rows through the add path, and export copies the
 * database file as it is.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using PrisaTro.Models;
using XSecShared.Utilities;

namespace PrisaTro
{
    #region 受信任名单接口函数 TrustList

    /// <summary>
    /// 受信任文件名单集合
    /// </summary>
    public static class TrustList
    {
        /// <summary>
        /// 受信任文件集合
        /// </summary>
        private static readonly TrustListDbContext trustList = new TrustListDbContext();

        /// <summary>
        /// 受信任文件一览
        /// </summary>
        public static List<FileTrustInfo> ObjFileTrustList = new();

        /// <summary>
        /// 受信任文件数据库位置
        /// </summary>
        public static string TrustListPath = App.ProgramPath + "TrustList.db";


        /// <summary>
        /// 更新记录事件
        /// </summary>
        public static Action UpdateAction = null;

        /// <summary>
        /// 构造函数
        /// </summary>
        static TrustList()
        {
            // The static constructor runs before any member is first used, so EnsureCreated has
            // created the database and its table before any query below touches them.
            trustList.Database.EnsureCreated();
        }

        /// <summary>
        /// 获取全部受信任文件记录，存入ObjFileTrustList
        /// </summary>
        /// <returns>全部记录数量</returns>
        public static int GetAllFileTrustRecord()
        {
            try
            {
                // Rows are appended without clearing first, so calling this alone on a filled list
                // duplicates entries; ReadFileTrustList clears first. The lock is taken once per
                // row, so a reader can run between rows and see a partial list.
                foreach (var i in trustList.FileTrustTables)
                {
                    using (new WriterGuard(App.TrustListLock))
                    {
                        ObjFileTrustList.Add(new FileTrustInfo(i.FilePath, i.FileSHA1));
                    }
                }

                // The count is a second database query, not the number of rows added above; on any
                // exception -1 is returned and the rows already added stay in the list.
                return trustList.FileTrustTables.Count();
            }
            catch (Exception)
            {
                return -1;
            }
        }

        /// <summary>
        /// 刷新记录
        /// </summary>
        /// <returns></returns>
        public static int ReadFileTrustList()
        {
            using (new WriterGuard(App.TrustListLock))
            {
                ObjFileTrustList.Clear();
            }
            // Clearing and reloading are separate lock sections, so a reader between them sees an
            // empty list; UpdateAction is called even when the load returned -1.
            int result =  GetAllFileTrustRecord();
            UpdateAction?.Invoke();
            return result;
        }

        /// <summary>
        /// 添加受信任文件项
        /// </summary>
        /// <param name="filePath">文件路径</param>
        /// <param name="fileSHA1">文件SHA1值</param>
        /// <returns></returns>
        public static async Task<bool> AddFileTrustListItem(string filePath, string? fileSHA1 = null)
        {
            // A null or empty hash both mean the caller gave none, so the file is hashed here; if
            // hashing fails, false is returned before anything is written.
            if (string.IsNullOrEmpty(fileSHA1))
            {
                StringBuilder tmpSB = new StringBuilder();
                if (FileUtil.GetSHA1HashFromFile(filePath, ref tmpSB)) fileSHA1 = tmpSB.ToString();
                else return false;
            }
            try
            {
                using (new WriterGuard(App.TrustListLock))
                {
                    // The row is saved before the in-memory entry is added, so a failed save
                    // leaves the list as it was. No check is made for an existing identical path
                    // and hash.
                    trustList.FileTrustTables.Add(new FileTrustTable() { FilePath = filePath, FileSHA1 = fileSHA1 });
                    await trustList.SaveChangesAsync();
                    ObjFileTrustList.Add(new FileTrustInfo(filePath, fileSHA1));
                }
                UpdateAction?.Invoke();
                return true;
            }
            catch
            {
                // The failed row is dropped from the shared context, so no later save writes it.
                using (new WriterGuard(App.TrustListLock))
                {
                    trustList.ChangeTracker.Clear();
                }
                return false;
            }
        }

        /// <summary>
        /// 删除受信任文件项
        /// </summary>
        /// <param name="filePath">文件路径</param>
        /// <param name="fileSHA1">文件SHA1值</param>
        /// <returns></returns>
        public static async Task<bool> RemoveFileTrustListItem(string filePath, string fileSHA1)
        {
            try
            {
                // Rows match only when path and hash are both equal, so a record with the same
                // path but another hash stays; nothing is deleted until SaveChangesAsync below.
                trustList.FileTrustTables.RemoveRange(
                    trustList.FileTrustTables.Where(i => i.FilePath == filePath && i.FileSHA1 == fileSHA1));

                using(var upgradeable = new UpgradeableGuard(App.TrustListLock))
                {
                    // The loop walks a copy made by ToList, so removing from ObjFileTrustList
                    // inside it does not break the enumeration; the writer lock is taken only
                    // around each removal.
                    foreach (FileTrustInfo item in ObjFileTrustList.ToList())
                    {
                        if (item.FilePath == filePath && item.FileSHA1 == fileSHA1)
                        {
                            using(upgradeable.UpgradeToWriterLock())
                            {
                                ObjFileTrustList.Remove(item);
                            }
                        }
                    }
                    // The save comes after the in-memory removals, so if it throws, false is
                    // returned with those entries already gone from the list.
                    using(upgradeable.UpgradeToWriterLock())
                    {
                        await trustList.SaveChangesAsync();
                    }
                }
                
                UpdateAction?.Invoke();
                return true;
            }
            catch
            {
                return false;
            }  
        }

        /// <summary>
        /// 删除所有受信任文件项
        /// </summary>
        /// <returns></returns>
        public static async Task<bool> RemoveAllFileTrustListItem()
        {
            // Rows and list entries are cleared in one writer section; there is no try, so a
            // failed save throws to the caller instead of returning false.
            using (new WriterGuard(App.TrustListLock))
            {
                trustList.FileTrustTables.RemoveRange(trustList.FileTrustTables);
                ObjFileTrustList.Clear();
                await trustList.SaveChangesAsync();
            }
            UpdateAction?.Invoke();
            return true;
        }

        /// <summary>
        /// 检查文件路径和SHA是否在受信任列表中
        /// </summary>
        /// <param name="filePath">待检查的文件路径</param>
        /// <param name="fileSHA1">待检查文件SHA1哈希值</param>
        /// <returns>是否存在</returns>
        public static bool CheckFileTrustListItem(string filePath, string fileSHA1)
        {
            // Comparison uses string ==, which is ordinal and case-sensitive, so "C:\a.exe" and
            // "c:\a.exe" count as different paths, and a hash differing only in letter case does
            // not match.
            using(new ReaderGuard(App.TrustListLock))
            {
                if (ObjFileTrustList.Any(i => i.FilePath == filePath && i.FileSHA1 == fileSHA1)) return true;
            }
            return false;
        }

        /// <summary>
        /// 移除受信任列表中无效项，并返回无效项个数
        /// </summary>
        /// <returns>无效项个数</returns>
        public static async Task<int> RemoveInvalidFileTrustListItem()
        {
#pragma warning disable CS8603 // 可能返回 null 引用。
            // This one builder receives the hash of every row the query below checks.
            StringBuilder fileSHA1 = new StringBuilder();
            try
            {
                int result;
                using (var upgradeable = new UpgradeableGuard(App.TrustListLock))
                {
                    // This query is deferred and runs again on each use (foreach, Count,
                    // RemoveRange), so the file checks repeat each time; they run here, on the rows
                    // read, since the database cannot. A file that exists but cannot be hashed is
                    // kept.
                    var removes =
                        from i in trustList.FileTrustTables.AsEnumerable()
                        where
                            !File.Exists(i.FilePath) ||
                            (FileUtil.GetSHA1HashFromFile(i.FilePath, ref fileSHA1) &&
                                fileSHA1.ToString() != i.FileSHA1)
                        select i;

                    foreach (var i in removes)
                    {
                        // FirstOrDefault returns only the first matching entry; when none matches,
                        // item is null and List.Remove(null) simply returns false, which is why
                        // the null warning is suppressed around this method.
                        var item = ObjFileTrustList.FirstOrDefault(j => j.FilePath == i.FilePath && j.FileSHA1 == i.FileSHA1);
                        using(upgradeable.UpgradeToWriterLock())
                        {
                            ObjFileTrustList.Remove(item);
                        }
                    }

                    // Count runs the query again, so the result is the number of rows being
                    // removed from the database here.
                    result = removes.Count();
                    using(upgradeable.UpgradeToWriterLock())
                    {
                        trustList.FileTrustTables.RemoveRange(removes);
                        await trustList.SaveChangesAsync();
                    }
                }
                UpdateAction?.Invoke();
                return result;
            }
            catch
            {
                // Any failure gives 0, the same value as finding nothing invalid.
                return 0;
            }
#pragma warning restore CS8603 // 可能返回 null 引用。
        }

        /// <summary>
        /// 导入离线信任名单
        /// </summary>
        /// <param name="importfilepath">导入文件位置</param>
        /// <returns>导入的记录数</returns>
        public static async Task<int> ImportTrustList(string importfilepath)
        {
           
            int ImportRecordCount = 0; //导入记录条数
            // The chosen file is opened as a SQLite database. Each row goes through
            // AddFileTrustListItem, so stored hashes are used as they are, duplicates are not
            // skipped, and only successful adds are counted. A file that is not a trust list
            // gives -1.
            try
            {
                // The import path becomes the data source of a separate context, which is disposed
                // once its rows have been read.
                using (var newDbContext = new TrustListDbContext("Data Source=" + importfilepath))
                {
                    foreach(var item in newDbContext.FileTrustTables)
                    {
                        // Each row is saved by its own add, so UpdateAction fires once per
                        // imported row.
                        if (await AddFileTrustListItem(item.FilePath, item.FileSHA1)) ImportRecordCount++;
                    }
                    return ImportRecordCount;
                }
            }
            catch (Exception)
            {
                return -1;
            }
        }

        /// <summary>
        /// 导出受信任名单数据库
        /// </summary>
        /// <param name="exportfilepath">导出文件位置</param>
        /// <returns>导出是否成功</returns>
        public static bool ExportTrustList(string exportfilepath)
        {
            try
            {
                // The destination is overwritten if it exists; any copy error returns false.
                File.Copy(TrustListPath, exportfilepath, true);
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }
    }
    #endregion
}
