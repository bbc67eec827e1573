/*
 * Forwards each interface call to a single System.Threading.ReaderWriterLock held by the instance.
 */
using System.Threading;

namespace Lanvarel.MSTAR.PhysicalDevice
{
    internal class ReaderWriterLockHelper : IReaderWriterLock
    {
        private readonly ReaderWriterLock _lock = new ReaderWriterLock();

        public void AcquireReaderLock()
        {
            // A timeout of -1 waits indefinitely rather than throwing on timeout.
            _lock.AcquireReaderLock(-1);
        }

        public void AcquireWriterLock()
        {
            _lock.AcquireWriterLock(-1);
        }

        public void ReleaseReaderLock()
        {
            // The lock is thread-affine, so release on the acquiring thread.
            _lock.ReleaseReaderLock();
        }

        public void ReleaseWriterLock()
        {
            _lock.ReleaseWriterLock();
        }
    }
}
