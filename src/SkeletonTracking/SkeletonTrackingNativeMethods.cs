/*
 * Declares the Cdecl entry points of the skeleton tracking library. A client handle is created and
 * given a model, then keypoints come either from a synchronous estimate or from a start and wait
 * pair on an async request handle. Results can then be refined against a tracking context, and
 * returned buffers are freed with cm_skel_release_buffer after copying.
 */
namespace Selvivio.SkeletonTracking
{
    using System;
    using System.Runtime.InteropServices;
    using System.Security;

    /// <summary>
    /// Native methods in Selvivio Skeleton Tracking.
    /// </summary>
    internal static class SkeletonTrackingNativeMethods
    {
        // name of the native dll
        private const string dllName = "selvivio_skeleton_tracking.dll";

        /// <summary>
        /// Writes the new client handle to cmSkelHandle; the folder path is marshaled as an ANSI
        /// string.
        /// </summary>
        [DllImport(dllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        internal static extern unsafe ReturnCode cm_skel_create_handle(
            out IntPtr cmSkelHandle,
            string apiKeyFolder);

        /// <summary>
        /// Safe handle parameters pass the wrapped pointer and keep the handle from being released
        /// while the call runs.
        /// </summary>
        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern unsafe ReturnCode cm_skel_create_async_request_handle(
            CM_SafeSkeletonTrackingHandle handle,
            out IntPtr asyncRequestHandle);

        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern unsafe ReturnCode cm_skel_load_model(
            CM_SafeSkeletonTrackingHandle handle,
            TargetComputeDevice eTargetComputeDevice,
            string pathToDNNModel);

        /// <summary>
        /// nNetworkHeight is passed through unchanged; the returned buffer stays owned by the
        /// library until it is released.
        /// </summary>
        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern unsafe ReturnCode cm_skel_estimate_keypoints(
            CM_SafeSkeletonTrackingHandle handle,
            CM_Image inputImage,
            int nNetworkHeight,
            out CM_SKEL_Buffer inference);

        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern unsafe ReturnCode cm_skel_estimate_keypoints_start_async(
            CM_SafeSkeletonTrackingHandle handle,
            CM_SkeletonTrackingAsyncRequestHandle asyncRequestHandle,
            CM_Image inputImage,
            int nNetworkHeight);

        /// <summary>
        /// Fills skeletons with a native buffer for the request started on asyncRequestHandle,
        /// waiting up to timeout milliseconds.
        /// </summary>
        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern unsafe ReturnCode cm_skel_wait_for_keypoints(
            CM_SafeSkeletonTrackingHandle handle,
            CM_SkeletonTrackingAsyncRequestHandle asyncRequestHandle,
            out CM_SKEL_Buffer skeletons,
            int timeout);

        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern unsafe ReturnCode cm_skel_release_buffer(
            ref CM_SKEL_Buffer skeletonBuffer);

        /// <summary>
        /// The destroy and release functions take ref IntPtr so they fit
        /// BaseSafeHandle.DestroyHandle and can be passed as its delegate.
        /// </summary>
        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern unsafe ReturnCode cm_skel_destroy_handle(
            ref IntPtr handle);

        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern unsafe ReturnCode cm_skel_destroy_async_request_handle(
            ref IntPtr asyncRequestHandle);

        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern unsafe ReturnCode cm_skel_create_tracking_context(
            out IntPtr trackingContextHandle);

        /// <summary>
        /// Parameter order must match TrackingContext's call: the two float thresholds sit side by
        /// side, so swapping them would still compile.
        /// </summary>
        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern unsafe ReturnCode cm_skel_create_tracking_context_options(
            out IntPtr trackingContextHandle,
            CM_SKEL_TrackingSimilarityMetric trackingMetric,
            int maxFramesIdKeepalive,
            CM_SKEL_TrackingMethod trackingMethod,
            string apiKey,
            float minBodyPercentageVisible,
            float minKeypointConfidence,
            int numTeachInPerPerson,
            int forceCloudTrackingEveryXFrames);

        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern unsafe ReturnCode cm_skel_release_tracking_context(
            ref IntPtr trackingContextHandle);

        /// <summary>
        /// The keypoint buffer is both read and written in place; the flag is marshaled as a single
        /// byte instead of the default four-byte BOOL.
        /// </summary>
        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern unsafe ReturnCode cm_skel_update_tracking(
            CM_SafeSkeletonTrackingHandle handle,
            CM_Image inputImage,
            CM_SKEL_TrackingContextHandle context,
            [In, Out] ref CM_SKEL_Buffer skeletonKeypoints,
            [MarshalAs(UnmanagedType.I1)] bool forceCloudTrack);
    }
}
