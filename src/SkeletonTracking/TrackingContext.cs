/*
 * Owns one native tracking context, created with default or explicit settings and freed through
 * cm_skel_release_tracking_context when its handle is disposed; the skeleton API keeps one per
 * positive pipeline ID.
 */
namespace Selvivio.SkeletonTracking
{
    using System;

    public class TrackingContext : DisposableApi<CM_SKEL_TrackingContextHandle>
    {
        public TrackingContext()
        {
            IntPtr trackingContextHandle = IntPtr.Zero;
            // ErrorHandler throws before Handle is assigned, so a failed create leaves Handle
            // null, which DisposableApi's cleanup skips.
            ErrorHandler.Handle(SkeletonTrackingNativeMethods.cm_skel_create_tracking_context(out trackingContextHandle));
            this.Handle = new CM_SKEL_TrackingContextHandle(trackingContextHandle);
        }

        public TrackingContext(
            CM_SKEL_TrackingSimilarityMetric trackingMetric,
            int maxFramesIdKeepalive,
            CM_SKEL_TrackingMethod trackingMethod,
            string apiKey,
            float minBodyPercentageVisible,
            float minKeypointConfidence,
            int numTeachInPerPerson,
            int forceCloudTrackingEveryXFrames)
        {
            IntPtr trackingContextHandle = IntPtr.Zero;
            // Arguments are forwarded in the native order, with minBodyPercentageVisible before
            // minKeypointConfidence.
            ErrorHandler.Handle(SkeletonTrackingNativeMethods.cm_skel_create_tracking_context_options(
                out trackingContextHandle,
                trackingMetric,
                maxFramesIdKeepalive,
                trackingMethod,
                apiKey,
                minBodyPercentageVisible,
                minKeypointConfidence,
                numTeachInPerPerson,
                forceCloudTrackingEveryXFrames));
            this.Handle = new CM_SKEL_TrackingContextHandle(trackingContextHandle);
        }
    }
}
