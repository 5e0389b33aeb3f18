namespace Selvivio
{
    using System;

    /// <summary>
    /// Class for implementing a disposable selvivio api
    /// </summary>
    /// <typeparam name="T">Type of the native handle.</typeparam>
    /// <seealso cref="System.IDisposable" />
    public class DisposableApi<T> : IDisposable where T : BaseSafeHandle
    {
        /// <summary>
        /// Native handle to resource.
        /// </summary>
        public T Handle;

        /// <summary>
        /// Indicates whether this instance has already been disposed.
        /// </summary>
        protected bool Disposed = false;

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing,
        /// or resetting unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            CleanUp(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases the handle only when called from Dispose. From the finalizer the SafeHandle is
        /// left to its own finalizer.
        /// </summary>
        private void CleanUp(bool disposing)
        {
            if (!Disposed)
            {
                if (disposing && Handle != null
                    && !Handle.IsInvalid)
                {
                    Handle.Dispose();
                }
            }

            // Marked disposed even when nothing was released, so a second Dispose does nothing.
            Disposed = true;
        }

        /// <summary>
        /// Finalizes an instance of the <see cref="DisposableApi{T}"/> class.
        /// </summary>
        ~DisposableApi()
        {
            CleanUp(false);
        }
    }
}
