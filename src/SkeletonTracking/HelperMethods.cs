/*
 * Copies a native skeleton result into managed lists so the native buffer can be released right
 * after, as the tracking API does following each call.
 */
namespace Selvivio.SkeletonTracking
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;

    internal static class HelperMethods
    {
        internal static unsafe List<Api.SkeletonKeypoints> CopyFrom(ref CM_SKEL_Buffer nativeBuffer)
        {
            List<Api.SkeletonKeypoints> skeletons = new List<Api.SkeletonKeypoints>();
            for (int i = 0; i < nativeBuffer.numSkeletons; i++)
            {
                // Element i of the native array sits at skeletons + i *
                // SizeOf(CM_SKEL_KeypointsBuffer); for numSkeletons 0 the loop is skipped and an
                // empty list is returned.
                CM_SKEL_KeypointsBuffer nativeKeypoints = (CM_SKEL_KeypointsBuffer)Marshal.PtrToStructure(nativeBuffer.skeletons + i * Marshal.SizeOf(typeof(CM_SKEL_KeypointsBuffer)), typeof(CM_SKEL_KeypointsBuffer));
                int numKeypoints = nativeKeypoints.numKeyPoints;

                Api.SkeletonKeypoints managedKeypoints = new Api.SkeletonKeypoints
                {
                    listJoints = new List<Api.Coordinate>(),
                    listConfidences = new List<float>(),
                    id = nativeKeypoints.id
                };

                // These are three parallel float arrays of numKeyPoints entries each;
                // id_confirmed_on_cloud is not copied.
                float* keypointsXPtr = (float*)nativeKeypoints.keypoints_coord_x.ToPointer();
                float* keypointsYPtr = (float*)nativeKeypoints.keypoints_coord_y.ToPointer();
                float* confidencesPtr = (float*)nativeKeypoints.confidences.ToPointer();
                for (int j = 0; j < numKeypoints; j++)
                {
                    Api.Coordinate keypoint = new Api.Coordinate
                    {
                        x = keypointsXPtr[j],
                        y = keypointsYPtr[j]
                    };

                    // Both lists are appended at the same index, so listConfidences[j] belongs to
                    // listJoints[j]; x and y are widened from float to double.
                    managedKeypoints.listConfidences.Add(confidencesPtr[j]);
                    managedKeypoints.listJoints.Add(keypoint);
                }

                skeletons.Add(managedKeypoints);
            }

            return skeletons;
        }
    }
}
