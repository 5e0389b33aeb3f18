namespace Selvivio.SkeletonTracking
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Runtime.ConstrainedExecution;
    using System.Security;
    using System.Security.Permissions;

    /// <summary>
    /// Class that acts as the interface for applications
    /// to interact with the native selvivio skeleton tracking library.
    /// </summary>
    public class Api : DisposableApi<CM_SafeSkeletonTrackingHandle>
    { 
        /// <summary>
        /// Maps a pipeline ID to its tracking context. Only IDs above 0 get an entry; ID 0 and
        /// negative IDs run without tracking. Entries stay until ClearTrackingHistory removes them.
        /// </summary>
        private SortedDictionary<int, TrackingContext> trackingHistorySkelBuffers;

        /// <summary>
        /// May be null, in which case new contexts use the native defaults. Every context created
        /// by this instance shares these options.
        /// </summary>
        private readonly TrackingOptions trackingOptions;

        /// <summary>
        /// Initializes a new instance of the <see cref="Api" /> class.
        /// </summary>
        /// <param name="activationKeyFolder">Path to folder which contains activation file selvivio_skeleton_tracking.cmkey .</param>
        public Api(string activationKeyFolder, TrackingOptions trackingOptions = null)
        {
            IntPtr handle = IntPtr.Zero;
            ReturnCode returnCode = SkeletonTrackingNativeMethods.cm_skel_create_handle(out handle, activationKeyFolder);
            // Missing and invalid keys print the same hint. ErrorHandler then throws with the
            // specific code.
            if (returnCode == ReturnCode.CM_FILE_DOES_NOT_EXIST || returnCode == ReturnCode.CM_INVALID_ACTIVATION_KEY)
            {
                Console.WriteLine("Activation key does not exist. Please try again with a valid key.");
            }
            ErrorHandler.Handle(returnCode);
            this.Handle = new CM_SafeSkeletonTrackingHandle(handle);
            this.trackingHistorySkelBuffers = new SortedDictionary<int, TrackingContext>();
            this.trackingOptions = trackingOptions;
        }

        /// <summary>
        /// A joint position taken from the native float arrays and widened to double.
        /// </summary>
        public struct Coordinate
        {
            public double x;
            public double y;

            public Coordinate(double dXIn, double dYIn)
            {
                x = dXIn;
                y = dYIn;
            }
        }

        /// <summary>
        /// One person per entry. listJoints and listConfidences are parallel: index j in each
        /// belongs to the same keypoint. With pipeline ID 0 no tracking runs, so id is whatever
        /// keypoint estimation set.
        /// </summary>
        public struct SkeletonKeypoints
        {
            public List<Coordinate> listJoints;
            public List<float> listConfidences;
            public int id;
        }

        public class TrackingOptions
        {
            public CM_SKEL_TrackingSimilarityMetric trackingMetric;
            public int maxFramesIdKeepalive;
            public CM_SKEL_TrackingMethod trackingMethod;
            public string apiKey;
            public float minKeypointConfidence;
            public float minBodyPercentageVisible;
            public int numTeachInPerPerson;
            public int forceCloudTrackingEveryXFrames;

            /// <summary>
            /// Defaults: IDs are kept alive for 5 frames, keypoint confidence is 0.85, visible body
            /// share is 0.7, there are 6 teach-in samples per person, and
            /// forceCloudTrackingEveryXFrames is 0. trackingMetric is not set here and stays at its
            /// first value, CM_IOU.
            /// </summary>
            public TrackingOptions(
                CM_SKEL_TrackingMethod trackingMethod,
                string apiKey)
            {
                this.maxFramesIdKeepalive = 5;
                this.trackingMethod = trackingMethod;
                this.apiKey = apiKey;
                this.minKeypointConfidence = 0.85f;
                this.minBodyPercentageVisible = 0.7f;
                this.numTeachInPerPerson = 6;
                this.forceCloudTrackingEveryXFrames = 0;
            }
        }

        /// <summary>
        /// Load the ML model.
        /// </summary>
        /// <param name="device">The device on which the inference has to be run</param>
        /// <param name="pathToDNNModel">The path to DNN model</param>
        public void LoadModel(TargetComputeDevice device, string pathToDNNModel)
        {
            // Must succeed before keypoints can be estimated on this handle.
            ErrorHandler.Handle(
                SkeletonTrackingNativeMethods.cm_skel_load_model(this.Handle, device, pathToDNNModel));
        }

        /// <summary>
        /// Asynchronous request handle to create selvivio handle.
        /// </summary>
        /// <returns>The handle for asynchronous requests.</returns>
        public CM_SkeletonTrackingAsyncRequestHandle CreateAsyncRequestHandle()
        {
            // The returned handle owns the native async request. Release it with Dispose or
            // DisposeAsyncRequestHandle.
            IntPtr asyncRequestHandle = IntPtr.Zero;
            ErrorHandler.Handle(SkeletonTrackingNativeMethods.cm_skel_create_async_request_handle(this.Handle, out asyncRequestHandle));
            return new CM_SkeletonTrackingAsyncRequestHandle(asyncRequestHandle);
        }

        /// <summary>
        /// Runs skeleton tracking with track processing fused in. 
        /// This function simply wraps cm_skel_estimate_keypoints.cm_skel_update_tracking.C API functions.
        /// </summary>
        /// <param name="inputImage">Input image on which skeleton has to be tracked.</param>
        /// <param name="nNetworkHeight">The height the network takes as input. 
        /// This should currently always be 256</param>
        /// <param name="skeletons">Resulting body poses from image specified.</param>
        /// <param name="pipelineID">The ID of the tracking pipeline. 
        /// This is an arbitrary value identifying which tracking context is used by the tracking API. 
        /// This allows detecting which skeletons are the same or similar to previous image frames.</param>
        public void RunSkeletonTracking(
            ref Bitmap inputImage,
            int nNetworkHeight,
            out List<SkeletonKeypoints> skeletons,
            int pipelineID = 0)
        {
            // The bitmap is copied once, and that copy is used for both keypoint estimation and
            // tracking. It is freed after tracking returns.
            using (ImageDataWrapper image = new ImageDataWrapper(inputImage))
            {
                RunSkeletonTracking(image, nNetworkHeight, out skeletons, pipelineID);
            }
        }

        /// <summary>
        /// Run skeleton tracking with track processing fused in. 
        /// This overload of the previous function allows inferring on a single image while providing the raw image buffer.
        /// This function simply wraps cm_skel_estimate_keypoints.cm_skel_update_tracking.C API functions.
        /// </summary>
        /// <param name="inputImage">The raw input image unmanaged memory buffer. </param>
        /// <param name="imageWidth">The width of the input image.</param>
        /// <param name="imageHeight">The height of the input image.</param>
        /// <param name="imageChannels">The color channels of the input image.</param>
        /// <param name="nNetworkHeight">The height the network takes as input.
        /// This should currently always be 256.</param>
        /// <param name="skeletons">The skeletons identified in the image.</param>
        /// <param name="pipelineID">The ID of the tracking pipeline. This is an arbitrary value identifying which tracking context is used by the tracking API.
        /// This allows detecting which skeletons are the same or similar to previous image frames.</param>
        public void RunSkeletonTracking(
            IntPtr inputImage,
            int imageWidth,
            int imageHeight,
            int imageChannels,
            int nNetworkHeight,
            out List<SkeletonKeypoints> skeletons,
            int pipelineID = 0)
        {
            // inputImage must hold imageWidth*imageHeight*imageChannels tightly packed bytes, for
            // example 1280*720*3 = 2764800 for a 3-channel 720p frame.
            using (ImageDataWrapper image = new ImageDataWrapper(
                inputImage, imageWidth, imageHeight, imageChannels))
            {
                RunSkeletonTracking(image, nNetworkHeight, out skeletons, pipelineID);
            }
        }

        /// <summary>
        /// Run skeleton tracking with track processing fused in. 
        /// This overload of the previous function allows inferring on a single image while providing the raw image buffer.
        /// This function simply wraps cm_skel_estimate_keypoints.cm_skel_update_tracking.C API functions.
        /// </summary>
        /// <param name="imgWrapper">The image wrapper taken from ImageDataWrapper class.</param>
        /// <param name="nNetworkHeight">The height the network takes as input.
        /// This should currently always be 256.</param>
        /// <param name="skeletons">The skeletons identified in the image.</param>
        /// <param name="pipelineID">The ID of the tracking pipeline. This is an arbitrary value identifying which tracking context is used by the tracking API.
        /// This allows detecting which skeletons are the same or similar to previous image frames.</param>
        /// <param name="forceCloudTracking">Boolean value to force cloud tracking for a given image/experimental feature</param>
        public void RunSkeletonTracking(
           ImageDataWrapper imgWrapper,
           int nNetworkHeight,
           out List<SkeletonKeypoints> skeletons,
           int pipelineID = 0,
           bool forceCloudTracking = false)
        {
            // get the keypoints from the API
            CM_SKEL_Buffer skelBuffer = new CM_SKEL_Buffer();
            // The return code is checked only after the pipeline lookup below. On failure nothing
            // has been added to the dictionary yet.
            ReturnCode returnCode = SkeletonTrackingNativeMethods.cm_skel_estimate_keypoints(
                this.Handle,
                imgWrapper.image,
                nNetworkHeight,
                out skelBuffer);

            // check if pipeline exists already
            bool isPipelineInit = false;
            try
            {
                isPipelineInit = this.trackingHistorySkelBuffers.ContainsKey(pipelineID);
            }
            catch (KeyNotFoundException)
            {
            }

            ErrorHandler.Handle(returnCode);

            // initialize tracking context and add context to dictionary for other pipeline IDs
            if (pipelineID > 0)
            {
                // A context is created on the first use of a pipeline ID and reused for every
                // later frame with that ID. Reuse is what links skeletons across frames.
                if (!isPipelineInit)
                {
                    TrackingContext trackingHistorySkelBuffer;
                    if (this.trackingOptions != null)
                    {
                        trackingHistorySkelBuffer = new TrackingContext(
                            this.trackingOptions.trackingMetric,
                            this.trackingOptions.maxFramesIdKeepalive,
                            this.trackingOptions.trackingMethod,
                            this.trackingOptions.apiKey,
                            this.trackingOptions.minBodyPercentageVisible,
                            this.trackingOptions.minKeypointConfidence,
                            this.trackingOptions.numTeachInPerPerson,
                            this.trackingOptions.forceCloudTrackingEveryXFrames);
                    }
                    else
                    {
                        trackingHistorySkelBuffer = new TrackingContext();
                    }
                    // Cannot collide with an existing key, because this branch runs only when the
                    // ID is absent.
                    this.trackingHistorySkelBuffers.Add(pipelineID, trackingHistorySkelBuffer);
                }
            }

            // ID 0 skips tracking entirely, so skeleton ids come straight from estimation.
            if (pipelineID > 0)
            {
                // skelBuffer is passed in and out, so the native call can update the same buffer
                // that is copied out below. If tracking fails, the buffer is released before the
                // exception leaves.
                try
                {
                    ErrorHandler.Handle(
                        SkeletonTrackingNativeMethods.cm_skel_update_tracking(
                            this.Handle,
                            imgWrapper.image,
                            this.trackingHistorySkelBuffers[pipelineID].Handle,
                            ref skelBuffer,
                            forceCloudTracking));
                }
                catch (NativeException)
                {
                    SkeletonTrackingNativeMethods.cm_skel_release_buffer(ref skelBuffer);
                    throw;
                }
            }

            // Copied into managed lists before the release, because the lists must outlive the
            // native buffer.
            skeletons = HelperMethods.CopyFrom(ref skelBuffer);
            ErrorHandler.Handle(
                SkeletonTrackingNativeMethods.cm_skel_release_buffer(ref skelBuffer));
        }

        /// <summary>
        /// Clear the TrackingHistory buffer for a given pipeline ID.
        /// Implemented to allow releasing handles when reusing pipelineID of non sequential images (eg : videos).
        /// A useful example : Skeleton Tracking in videos can now reuse pipelineID 1 for every new video,if the track history buffer is cleared for that ID.
        /// </summary>
        /// <param name="pipelineID">The ID for the current pipeline.</param>
        public void ClearTrackingHistory(int pipelineID)
        {
            // Removing an unknown ID does nothing. The next call with this ID starts a fresh
            // context. The removed context's native handle is released when its SafeHandle is
            // finalized.
            this.trackingHistorySkelBuffers.Remove(pipelineID);
        }

        /// <summary>
        /// Asynchronous skeleton tracking implementation.
        /// This function simply wraps cm_skel_estimate_keypoints_start_async.C API function.
        /// </summary>
        /// <param name="inputImage">Input image on which skeleton tracking is to be performed.</param>
        /// <param name="nNetworkHeight">The height the network takes as input. This should currently always be 256.
        /// </param>
        /// <param name="asyncRequestHandle">Async request handle.</param>
        /// <param name="pipelineID">The ID of the tracking pipeline. This is an arbitrary value identifying which tracking context is used by the tracking API.
        /// This allows detecting which skeletons are the same or similar to previous image frames.</param>
        public void StartSkeletonTrackingAsync(
            ref Bitmap inputImage,
            int nNetworkHeight,
            CM_SkeletonTrackingAsyncRequestHandle asyncRequestHandle,
            int pipelineID = 0)
        {
            // Only starts keypoint estimation; tracking for a pipeline happens in
            // WaitForSkeletonResultsAndTrack. The image copy is freed as soon as the start call
            // returns.
            using (ImageDataWrapper image = new ImageDataWrapper(inputImage))
            {
                ErrorHandler.Handle(SkeletonTrackingNativeMethods.cm_skel_estimate_keypoints_start_async(
                    this.Handle, asyncRequestHandle, image.image, nNetworkHeight));
            }
        }

        /// <summary>
        /// Wait for the inference results of the asynchronous tracking function.
        /// This function simply wraps cm_skel_wait_for_keypoints.C API function.
        /// </summary>
        /// <param name="asyncRequestHandle">Async request handle.</param>
        /// <param name="timeout">The time (in milliseconds) to be waited for the results.
        /// </param>
        /// <param name="skeletons">The resulting body poses from the async call specified by the async handle.</param>
        /// <param name="pipelineID">The ID of the tracking pipeline. 
        /// This is an arbitrary value identifying which tracking context is used by the tracking API.
        /// This allows detecting which skeletons are the same or similar to previous image frames.</param>
        public void WaitForSkeletonResults(
            CM_SkeletonTrackingAsyncRequestHandle asyncRequestHandle,
            int timeout,
            out List<SkeletonKeypoints> skeletons,
            int pipelineID = 0)
        {
            // No tracking is applied here, so ids come from estimation alone. Use
            // WaitForSkeletonResultsAndTrack for tracked ids.
            CM_SKEL_Buffer skelBuffer = new CM_SKEL_Buffer();
            ErrorHandler.Handle(SkeletonTrackingNativeMethods.cm_skel_wait_for_keypoints(
                this.Handle, asyncRequestHandle, out skelBuffer, timeout));
            skeletons = HelperMethods.CopyFrom(ref skelBuffer);
            ErrorHandler.Handle(
                SkeletonTrackingNativeMethods.cm_skel_release_buffer(ref skelBuffer));
        }

        /// <summary>
        /// Wait for the inference results of the asynchronous tracking function and run tracking on them.
        /// This function simply wraps cm_skel_wait_for_keypoints.cm_skel_update_tracking.C API functions.
        /// </summary>
        /// <param name="inputImage">Input image on which skeleton tracking is to be performed.</param>
        /// <param name="asyncRequestHandle">Async request handle.</param>
        /// <param name="timeout">The time (in milliseconds) to be waited for the results.
        /// </param>
        /// <param name="skeletons">The resulting body poses from the async call specified by the async handle.</param>
        /// <param name="pipelineID">The ID of the tracking pipeline. 
        /// This is an arbitrary value identifying which tracking context is used by the tracking API.
        /// This allows detecting which skeletons are the same or similar to previous image frames.</param>
        /// <param name="forceCloudTracking">Boolean value to force cloud tracking for a given image/experimental feature</param>
        public void WaitForSkeletonResultsAndTrack(
            ref Bitmap inputImage,
            CM_SkeletonTrackingAsyncRequestHandle asyncRequestHandle,
            int timeout,
            out List<SkeletonKeypoints> skeletons,
            int pipelineID = 0,
            bool forceCloudTracking = false)
        {
            // The wait runs first, so a timeout or failure throws before any pipeline context is
            // created.
            CM_SKEL_Buffer skelBuffer = new CM_SKEL_Buffer();

            // call C API
            ErrorHandler.Handle(SkeletonTrackingNativeMethods.cm_skel_wait_for_keypoints(
                this.Handle, asyncRequestHandle, out skelBuffer, timeout));

            // check if pipeline exists already
            bool isPipelineInit = false;
            try
            {
                isPipelineInit = this.trackingHistorySkelBuffers.ContainsKey(pipelineID);
            }
            catch (KeyNotFoundException)
            {
            }

            // initialize tracking context and add context to dictionary for other pipelines IDs
            if (pipelineID > 0)
            {
                // The same lazy creation as in RunSkeletonTracking. A pipeline ID shared between
                // the synchronous and asynchronous paths uses one context.
                if (!isPipelineInit)
                {
                    TrackingContext trackingHistorySkelBuffer;
                    if (this.trackingOptions != null)
                    {
                        trackingHistorySkelBuffer = new TrackingContext(
                            this.trackingOptions.trackingMetric,
                            this.trackingOptions.maxFramesIdKeepalive,
                            this.trackingOptions.trackingMethod,
                            this.trackingOptions.apiKey,
                            this.trackingOptions.minBodyPercentageVisible,
                            this.trackingOptions.minKeypointConfidence,
                            this.trackingOptions.numTeachInPerPerson,
                            this.trackingOptions.forceCloudTrackingEveryXFrames);
                    }
                    else
                    {
                        trackingHistorySkelBuffer = new TrackingContext();
                    }
                    this.trackingHistorySkelBuffers.Add(pipelineID, trackingHistorySkelBuffer);
                }
            }

            // run cm_skel_update_tracking on keypoints
            if (pipelineID > 0)
            {
                // inputImage is copied and used only when pipelineID is above 0. It is sent to
                // tracking together with the awaited keypoints.
                using (ImageDataWrapper image = new ImageDataWrapper(inputImage))
                {
                    try
                    {
                        ErrorHandler.Handle(
                            SkeletonTrackingNativeMethods.cm_skel_update_tracking(
                                this.Handle,
                                image.image,
                                this.trackingHistorySkelBuffers[pipelineID].Handle,
                                ref skelBuffer,
                                forceCloudTracking));
                    }
                    catch (NativeException)
                    {
                        // The awaited buffer is released before the exception leaves.
                        SkeletonTrackingNativeMethods.cm_skel_release_buffer(ref skelBuffer);
                        throw;
                    }
                }
            }

            skeletons = HelperMethods.CopyFrom(ref skelBuffer);
            ErrorHandler.Handle(
                SkeletonTrackingNativeMethods.cm_skel_release_buffer(ref skelBuffer));
        }

        /// <summary>
        /// Disposes async request handle
        /// </summary>
        /// <param name="asyncRequestHandle">AsyncRequestHandle</param>
        public void DisposeAsyncRequestHandle(
            ref CM_SkeletonTrackingAsyncRequestHandle asyncRequestHandle)
        {
            // The caller's variable still refers to the disposed handle afterwards.
            asyncRequestHandle.Dispose();
        }
    }
}
