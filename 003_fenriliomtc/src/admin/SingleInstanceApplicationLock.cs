using System;
using System.Threading;

namespace fenrilio.mtc.admin
{
    /// <summary>
    /// Keeps a second instance of the admin program from starting: a named mutex held while the program runs.
    /// </summary>
    public sealed class SingleInstanceApplicationLock : IDisposable
    {
        private readonly Mutex mutex = new Mutex(false, "fenrilio.mtc.admin");
        private bool acquired;

        public bool TryAcquireExclusiveLock()
        {
            try
            {
                acquired = mutex.WaitOne(0);
            }
            catch (AbandonedMutexException)
            {
                acquired = true;
            }
            return acquired;
        }

        public void Dispose()
        {
            if (acquired)
                mutex.ReleaseMutex();
            mutex.Dispose();
        }
    }
}
