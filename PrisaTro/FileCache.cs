/*
 * Scan results keyed by file SHA1 are kept in a database table and mirrored in the in-memory
 * ObjFileCacheList, which lookups search. Reads take the read side of App.FileCacheLock, and list
 * changes take the write side. ReadFileCacheList rebuilds the list from the table. Adding one item
 * and removing all items save to the database before the list changes, so the list changes only
 * after those saves succeed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using PrisaTro.Models;
using XSecShared.Utilities;

namespace PrisaTro
{
    public class FileCacheInfo
    {
        public FileCacheInfo(string FileSHA1,string Result)
        {
            this.FileSHA1 = FileSHA1;
            this.Result = Result;
        }
        public string FileSHA1 { get; set; }
        public string Result { get; set; }
    }

    public static class FileCache
    {
        /// <summary>
        /// One context is shared by every method; it is created in the static constructor, which
        /// also creates the database if it does not exist.
        /// </summary>
        private static readonly FileCacheDbContext fileCache;
        public static List<FileCacheInfo> ObjFileCacheList;
        static FileCache()
        {
            fileCache = new FileCacheDbContext();
            ObjFileCacheList = new List<FileCacheInfo>();
            fileCache.Database.EnsureCreated();
        }

        public static int GetAllFileCacheRecord()
        {
            try
            {
                // The lock is taken once per row rather than around the whole load; if reading
                // fails partway, rows already added stay in the list and -1 is returned.
                foreach (var item in fileCache.FileCacheTables)
                {
                    using (new WriterGuard(App.FileCacheLock))
                    {
                        ObjFileCacheList.Add(new FileCacheInfo(item.FileSHA1, item.Result));
                    }
                }
                // The count is a second query on the table, not the number of rows added above.
                return fileCache.FileCacheTables.Count();
            }
            catch(Exception)
            {
                return -1;
            }
        }

        /// <summary>
        /// Clearing first keeps a reload from duplicating entries; the result is the row count, or
        /// -1 on failure, which App startup checks.
        /// </summary>
        public static int ReadFileCacheList()
        {
            using (new WriterGuard(App.FileCacheLock))
            {
                ObjFileCacheList.Clear();
            }
            return GetAllFileCacheRecord();
        }

        public static async Task<bool> AddFileCacheListItem(string fileSHA1,string result)
        {
            try
            {
                using (new WriterGuard(App.FileCacheLock))
                {
                    fileCache.FileCacheTables.Add(new FileCacheTable { FileSHA1 = fileSHA1, Result = result });
                    // The list entry is added only after the save succeeds, keeping the list and
                    // the table in step.
                    await fileCache.SaveChangesAsync();
                    ObjFileCacheList.Add(new FileCacheInfo(fileSHA1, result));
                }
                return true;
            }
            catch //文件过大或添加失败
            {
                // The failed entry is dropped from the shared context, so no later save retries
                // it.
                using (new WriterGuard(App.FileCacheLock))
                {
                    fileCache.ChangeTracker.Clear();
                }
                return false;
            }
        }

        public static async Task<bool> RemoveFileCacheListItem(string fileSHA1)
        {
            try
            {
                // This only marks the matching rows; nothing is written until the save below.
                fileCache.FileCacheTables.RemoveRange(fileCache.FileCacheTables.Where(i => i.FileSHA1 == fileSHA1));
                using (var upgradeable = new UpgradeableGuard(App.FileCacheLock))
                {
                    foreach (var item in ObjFileCacheList)
                    {
                        if (item.FileSHA1 == fileSHA1)
                        {
                            using (upgradeable.UpgradeToWriterLock())
                            {
                                // Only the first matching list entry is removed, and the break is
                                // needed because changing the list while enumerating it would
                                // throw.
                                ObjFileCacheList.Remove(item);
                            }
                            break;
                        }
                    }
                    using (upgradeable.UpgradeToWriterLock())
                    {
                        await fileCache.SaveChangesAsync();
                    }
                }
                return true;
            }
            catch //删除失败或不存在
            {
                return false;
            }
        }

        /// <summary>
        /// Returns false, with the list and the table left as they were, when the save fails.
        /// </summary>
        public static async Task<bool> RemoveAllFileCacheListItem()
        {
            try
            {
                using (new WriterGuard(App.FileCacheLock))
                {
                    fileCache.FileCacheTables.RemoveRange(fileCache.FileCacheTables);
                    await fileCache.SaveChangesAsync();
                    ObjFileCacheList.Clear();
                }
            }
            catch
            {
                using (new WriterGuard(App.FileCacheLock))
                {
                    fileCache.ChangeTracker.Clear();
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// A linear search that returns the first match's result, or null when the hash is not
        /// cached.
        /// </summary>
        public static string CheckFileCacheListItem(string fileSHA1)
        {
            using (new ReaderGuard(App.FileCacheLock))
            {
                FileCacheInfo info = ObjFileCacheList.Find(i => { return i.FileSHA1 == fileSHA1; });
                if (info != null)
                    return info.Result;
            }
            return null;
        }
    }
}
