/*
 * Acquire and release pairs for shared reader and exclusive writer locking.
 */
namespace Lanvarel.MSTAR.PhysicalDevice
{
    internal interface IReaderWriterLock
    {
        void AcquireReaderLock();
        void AcquireWriterLock();
        void ReleaseReaderLock();
        void ReleaseWriterLock();
    }
}
