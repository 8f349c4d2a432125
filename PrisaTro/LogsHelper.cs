/*
 * Scan log summaries and details are written to a database in the program's log folder through one
 * shared context. Callers only enqueue actions. A single background thread, started by Init, runs
 * them in order under DataBaseLock and flushes pending changes with one save after each batch. New
 * event sets are saved at once, while details and summary updates wait for that flush.
 */
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using PrisaTro.Models;
using XSecShared.Utilities;

namespace PrisaTro
{
    public static class LogsHelper
    {
        public static LogDbContext Log = new LogDbContext();
        public static string LogsPath = App.ProgramPath + @"log\Logs.db";
        public static ReaderWriterLockSlim DataBaseLock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);
        /// <summary>
        /// Actions run in enqueue order on one thread, so an event set enqueued before its details
        /// is already saved when they run.
        /// </summary>
        private static readonly ConcurrentQueue<Action> queue = new ConcurrentQueue<Action>();
        /// <summary>
        /// Runs on first use of the class, creating the log folder before the database file inside
        /// it.
        /// </summary>
        static LogsHelper()
        {
            if (!Directory.Exists(App.ProgramPath + @"log"))
            {
                Directory.CreateDirectory(App.ProgramPath+@"log");
            }
            Log.Database.EnsureCreated();
        }

        public static void Init()
        {
            // Starts the single thread that runs queued actions, in the background so that it does
            // not keep the process alive once the program closes.
            new Thread(QueueExecuter) { IsBackground = true }.Start();
        }
        public static void EnqueueNewEventDetailsTask(DateTime dateTime, string guid, LogType type, object content)
        {
            queue.Enqueue(() =>
            {
                using (var upgradeable = new UpgradeableGuard(DataBaseLock))
                {
                    // A detail whose guid has no saved summary is dropped without notice.
                    if (Log.LogsSummaries.FirstOrDefault(i => i.Guid == guid) != null)
                    {
                        using (upgradeable.UpgradeToWriterLock())
                        {
                            Log.LogsDetails.Add(new LogsDetail
                            {
                                Guid = guid,
                                Time = dateTime,
                                Type = (int)type,
                                Content = JsonConvert.SerializeObject(content)
                            });
                        }
                    }
                }
            });
        }

        public static void EnqueueUpdateEventSetSummaryTask(string guid, object summary)
        {
            queue.Enqueue(() =>
            {
                using (var upgradeable = new UpgradeableGuard(DataBaseLock))
                {
                    // An unknown guid changes nothing; otherwise the new summary is serialized to
                    // JSON and saved at the next flush.
                    var item = Log.LogsSummaries.FirstOrDefault(i => i.Guid == guid);
                    using (upgradeable.UpgradeToWriterLock())
                    {
                        if (item != null)
                            item.Summary = JsonConvert.SerializeObject(summary);
                    }
                }
            });
        }
        public static void EnqueueNewEventSetTask(DateTime dateTime, string guid, LogEventSetType type, object summary)
        {
            queue.Enqueue(() =>
            {
                using (var upgradeable = new UpgradeableGuard(DataBaseLock))
                {
                    if (Log.LogsSummaries.FirstOrDefault(i => i.Guid == guid) == null)
                    {
                        using (upgradeable.UpgradeToWriterLock())
                        {
                            Log.LogsSummaries.Add(new LogsSummary
                            {
                                Guid = guid,
                                Time = dateTime,
                                Type = (int)type,
                                Summary = JsonConvert.SerializeObject(summary)
                            });
                            // Saved at once because the guid lookups run as database queries,
                            // which do not see unsaved rows; without this save, a detail queued
                            // right after would find no summary and be dropped.
                            Log.SaveChanges();
                        }
                    }
                }
            });
        }
        private static void QueueExecuter()
        {
            // saveFlag starts false, so the first pass flushes once even with an empty queue.
            bool saveFlag = false;
            while (!Environment.HasShutdownStarted)
            {
                while (queue.TryDequeue(out var action))
                {
                    try
                    {
                        // An action that throws is skipped, so the rest of the queue still runs.
                        action();
                    }
                    catch { }
                    Thread.Sleep(1);
                    saveFlag = false;
                }
                // There is one save per drained batch: for example, three queued actions run, then
                // are saved together, and idle passes after that skip saving until new actions
                // arrive.
                if (!saveFlag)
                {
                    using (new WriterGuard(DataBaseLock))
                    {
                        try
                        {
                            Log.SaveChanges();
                        }
                        catch
                        {
                            // A failed flush is dropped, so it neither ends the thread nor fails
                            // every later flush.
                            Log.ChangeTracker.Clear();
                        }
                    }
                    saveFlag = true;
                }
                // The queue is polled every half second, so an enqueued action can wait up to that
                // long before it runs.
                Thread.Sleep(500);
            }
        }
    }
}
