namespace Selvivio.SkeletonTracking
{
    using System;

    /// <summary>
    /// skeleton keypoints buffer format.
    /// </summary>
    public struct CM_SKEL_Buffer
    {
        /// <summary>
        /// Array of CM_SKEL_KeypointsBuffer.
        /// </summary>
        public IntPtr skeletons;

        /// <summary>
        /// Number of skeletons(Array length).
        /// </summary>
        public int numSkeletons;
    }

    /// <summary>
    /// skeleton keypoints buffer format.
    /// </summary>
    public struct CM_SKEL_KeypointsBuffer
    {
        /// <summary>
        /// Id of the person the skeleton belongs to.
        /// </summary>
        public int id;

        /// <summary>
        /// Identifies if the cloud tracking has returned a tracking ID.
        /// </summary>
        public bool id_confirmed_on_cloud;

        /// <summary>
        /// Number of keypoints per skeleton.
        /// </summary>
        public int numKeyPoints;

        /// <summary>
        /// keypoints for all x coordinates.
        /// </summary>
        public IntPtr keypoints_coord_x;

        /// <summary>
        /// keypoints for all y coordinates.
        /// </summary>
        public IntPtr keypoints_coord_y;

        /// <summary>
        /// confidences for all keypoint predictions.
        /// </summary>
        public IntPtr confidences;
    }

    /// <summary>
    /// Values are positional and are passed to the native context constructor, so their order must
    /// match the native enum.
    /// </summary>
    public enum CM_SKEL_TrackingMethod
    {
        CM_TRACKING_FULLBODY_EDGE, /*!<  track the skeletons fully on the executing machine*/
        CM_TRACKING_FULLBODY_CLOUD /*!< track the skeleton mostly using a remote API*/
    }

    /// <summary>
    /// The only metric, value 0. TrackingOptions leaves trackingMetric at this value.
    /// </summary>
    public enum CM_SKEL_TrackingSimilarityMetric
    {
        CM_IOU /*!< use intersection over union for tracking comparison*/
    }
}
