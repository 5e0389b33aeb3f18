namespace Selvivio.SkeletonTracking
{
    using System;
    using System.Runtime.ConstrainedExecution;
    using System.Security;
    using System.Security.Permissions;

    /// <summary>
    /// Handle for handling object tracking
    /// </summary>
    public class CM_SKEL_TrackingContextHandle : BaseSafeHandle
    {
        /// <summary>
        /// Initializes safe handle for skeleton tracking context.
        /// </summary>
        /// <param name="handle">The handle.</param>
        public CM_SKEL_TrackingContextHandle(IntPtr handle)
            : base(handle, SkeletonTrackingNativeMethods.cm_skel_release_tracking_context)
        {
        }
    }
}
