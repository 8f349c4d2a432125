using System;
using System.Threading;

namespace XSecShared.Utilities
{
    /// <summary>
    /// Holds the read lock until disposed.
    /// </summary>
    public sealed class ReaderGuard : IDisposable
    {
        private readonly ReaderWriterLockSlim _lock;

        public ReaderGuard(ReaderWriterLockSlim rwLock)
        {
            _lock = rwLock;
            _lock.EnterReadLock();
        }

        public void Dispose()
        {
            _lock.ExitReadLock();
        }
    }

    /// <summary>
    /// Holds the write lock until disposed.
    /// </summary>
    public sealed class WriterGuard : IDisposable
    {
        private readonly ReaderWriterLockSlim _lock;

        public WriterGuard(ReaderWriterLockSlim rwLock)
        {
            _lock = rwLock;
            _lock.EnterWriteLock();
        }

        public void Dispose()
        {
            _lock.ExitWriteLock();
        }
    }

    /// <summary>
    /// Holds the upgradeable read lock until disposed; UpgradeToWriterLock takes the write lock
    /// for as long as the returned guard lives.
    /// </summary>
    public sealed class UpgradeableGuard : IDisposable
    {
        private readonly ReaderWriterLockSlim _lock;

        public UpgradeableGuard(ReaderWriterLockSlim rwLock)
        {
            _lock = rwLock;
            _lock.EnterUpgradeableReadLock();
        }

        public IDisposable UpgradeToWriterLock()
        {
            return new WriterGuard(_lock);
        }

        public void Dispose()
        {
            _lock.ExitUpgradeableReadLock();
        }
    }
}
