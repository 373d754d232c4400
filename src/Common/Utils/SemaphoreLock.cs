using System;
using System.Threading;
using System.Threading.Tasks;

namespace iDeal.Api.Common.Utils
{
    /// <summary>  
    /// Holds a semaphore until the returned handle is disposed, so that steps such as reading the
    /// highest id and appending the next one run for one caller at a time in this process.
    /// </summary>  
    public static class SemaphoreLock
    {
        public static async Task<IDisposable> LockAsync(this SemaphoreSlim semaphore)
        {
            await semaphore.WaitAsync();
            return new Releaser(semaphore);
        }

        private sealed class Releaser(SemaphoreSlim semaphore) : IDisposable
        {
            public void Dispose() => semaphore.Release();
        }
    }
}
