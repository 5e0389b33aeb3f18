namespace Selvivio.SkeletonTracking
{
    using System;
    using System.Runtime.ConstrainedExecution;
    using System.Security;
    using System.Security.Permissions;

    /// <summary>
    /// Handle to manage skeleton tracking functionalities
    /// </summary>
    /// <seealso cref="Selvivio.BaseSafeHandle" />
    public class CM_SafeSkeletonTrackingHandle : BaseSafeHandle
    {
        /// <summary>
        /// Initializes Selvivio hanlde for skeleton tracking.
        /// </summary>
        /// <param name="handle">pointer to native memory</param>
        public CM_SafeSkeletonTrackingHandle(IntPtr handle)
            : base(handle, SkeletonTrackingNativeMethods.cm_skel_destroy_handle)
        {
        }
    }
}
