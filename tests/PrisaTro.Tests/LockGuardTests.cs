/*
 * Checks that the disposable guards over ReaderWriterLockSlim take their lock when constructed and
 * release it on Dispose, so a using block bounds how long the lock is held.
 */
using System.Threading;
using XSecShared.Utilities;
using Xunit;

namespace PrisaTro.Tests
{
    public class LockGuardTests
    {
        [Fact]
        public void ReaderAndWriterGuardsHoldTheirLockUntilDisposed()
        {
            var rwLock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);

            using (new ReaderGuard(rwLock))
            {
                Assert.True(rwLock.IsReadLockHeld);
            }
            Assert.False(rwLock.IsReadLockHeld);

            using (new WriterGuard(rwLock))
            {
                Assert.True(rwLock.IsWriteLockHeld);
            }
            Assert.False(rwLock.IsWriteLockHeld);
        }

        [Fact]
        public void UpgradeableGuardUpgradesToTheWriteLockForTheInnerScopeOnly()
        {
            var rwLock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);

            using (var upgradeable = new UpgradeableGuard(rwLock))
            {
                Assert.True(rwLock.IsUpgradeableReadLockHeld);
                // Disposing the guard returned by UpgradeToWriterLock releases only the write
                // lock. The upgradeable read lock stays held until the outer guard's using block
                // ends.
                using (upgradeable.UpgradeToWriterLock())
                {
                    Assert.True(rwLock.IsWriteLockHeld);
                }
                Assert.False(rwLock.IsWriteLockHeld);
                Assert.True(rwLock.IsUpgradeableReadLockHeld);
            }
            Assert.False(rwLock.IsUpgradeableReadLockHeld);
        }
    }
}
