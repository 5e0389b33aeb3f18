namespace Selvivio.SkeletonTracking
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Every entry point uses Cdecl, matching how the native library exports them; a mismatch
    /// corrupts the stack on return.
    /// </summary>
    internal static class SkeletonTrackingNativeMethods
    {
        [DllImport("selvivio_skeleton_tracking.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl, EntryPoint = "cm_skel_create_handle")]
        internal static extern ReturnCode cm_skel_create_handle(out IntPtr skeletonTrackingHandle, string activationKey);

        /// <summary>
        /// No CharSet is given here, so pathToDNNModel is marshalled with the DllImport default,
        /// Ansi on .NET Framework, and a path with characters outside the code page may not
        /// resolve.
        /// </summary>
        [DllImport("selvivio_skeleton_tracking.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "cm_skel_load_model")]
        internal static extern ReturnCode cm_skel_load_model(CM_SafeSkeletonTrackingHandle handle, TargetComputeDevice targetDevice, string pathToDNNModel);
        [DllImport("selvivio_skeleton_tracking.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "cm_skel_create_async_request_handle")]
        internal static extern ReturnCode cm_skel_create_async_request_handle(CM_SafeSkeletonTrackingHandle handle, out IntPtr asyncRequestHandle);

        [DllImport("selvivio_skeleton_tracking.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "cm_skel_estimate_keypoints")]
        internal static extern ReturnCode cm_skel_estimate_keypoints(CM_SafeSkeletonTrackingHandle handle, CM_Image inputImage, Int32 nNetworkHeight, out CM_SKEL_Buffer skeletonsBuffer);

        [DllImport("selvivio_skeleton_tracking.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "cm_skel_estimate_keypoints_start_async")]
        internal static extern ReturnCode cm_skel_estimate_keypoints_start_async(CM_SafeSkeletonTrackingHandle handle, CM_SkeletonTrackingAsyncRequestHandle asyncRequestHandle, CM_Image inputImage, Int32 nNetworkHeight);

        /// <summary>
        /// nTimeOutMs bounds how long the call blocks for a request started with
        /// cm_skel_estimate_keypoints_start_async on the same request handle.
        /// </summary>
        [DllImport("selvivio_skeleton_tracking.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "cm_skel_wait_for_keypoints")]
        internal static extern ReturnCode cm_skel_wait_for_keypoints(CM_SafeSkeletonTrackingHandle handle, CM_SkeletonTrackingAsyncRequestHandle asyncRequestHandle, out CM_SKEL_Buffer skeletonsBuffer, int nTimeOutMs);

        /// <summary>
        /// Buffers filled by the estimate, wait and tracking calls are native memory; each must
        /// come back here once read, and it is passed by ref so the native side can update the
        /// struct.
        /// </summary>
        [DllImport("selvivio_skeleton_tracking.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "cm_skel_release_buffer")]
        internal static extern ReturnCode cm_skel_release_buffer(ref CM_SKEL_Buffer outputBuffer);

        /// <summary>
        /// Takes the raw IntPtr by ref so the native side can change the caller's copy, unlike the
        /// safe handle types used by the other calls.
        /// </summary>
        [DllImport("selvivio_skeleton_tracking.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "cm_skel_destroy_async_request_handle")]
        internal static extern ReturnCode cm_skel_destroy_async_request_handle(ref IntPtr asyncRequestHandle);

        [DllImport("selvivio_skeleton_tracking.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "cm_skel_destroy_handle")]
        internal static extern ReturnCode cm_skel_destroy_handle(ref IntPtr skeletonTrackingHandle);

        // tracking related functions

        [DllImport("selvivio_skeleton_tracking.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "cm_skel_update_tracking")]
        internal static extern ReturnCode cm_skel_update_tracking(CM_SafeSkeletonTrackingHandle handle, CM_Image inputImage, CM_SKEL_TrackingContextHandle trackingPipeline, ref CM_SKEL_Buffer currentSkeletonsBuffer, bool force_cloud_tracking);

        /// <summary>
        /// CharSet.Ansi marshals apiKey as a narrow, null-terminated string, so characters outside
        /// the system code page are lost before the native side sees them.
        /// </summary>
        [DllImport("selvivio_skeleton_tracking.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl, EntryPoint = "cm_skel_create_tracking_context_options")]
        internal static extern ReturnCode cm_skel_create_tracking_context_options(out IntPtr trackingPipeline, CM_SKEL_TrackingSimilarityMetric trackingMetric, int maxFramesIdKeepalive, CM_SKEL_TrackingMethod trackingMethod, string apiKey, float minBodyPercentageVisible, float minKeypointConfidence, int numTeachInPerPerson, int forceCloudTrackingEveryXFrames);

        [DllImport("selvivio_skeleton_tracking.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl, EntryPoint = "cm_skel_create_tracking_context")]
        internal static extern ReturnCode cm_skel_create_tracking_context(out IntPtr trackingPipeline);

        [DllImport("selvivio_skeleton_tracking.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "cm_skel_release_tracking_context")]
        internal static extern ReturnCode cm_skel_release_tracking_context(ref IntPtr trackingPipeline);
    }
}
