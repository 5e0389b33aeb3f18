namespace Selvivio.SkeletonTracking
{
    using System;
    using System.Runtime.ConstrainedExecution;
    using System.Security;
    using System.Security.Permissions;

    /// <summary>
    /// Skeleton tracking handle for asynchronous requests
    /// </summary>
    public class CM_SkeletonTrackingAsyncRequestHandle : BaseSafeHandle
    {
        /// <summary>
        /// Initializes Selvivio handle for skeleton tracking
        /// </summary>
        /// <param name="handle">pointer to memory</param>
        public CM_SkeletonTrackingAsyncRequestHandle(IntPtr handle)
            : base(handle, SkeletonTrackingNativeMethods.cm_skel_destroy_async_request_handle)
        {
        }
    }
}
