namespace Selvivio.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Drawing.Imaging;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using Selvivio.SkeletonTracking;
    using Xunit;
    using SkeletonApi = Selvivio.SkeletonTracking.Api;

    /// <summary>
    /// Tests of the jobs of <see cref="SkeletonApi"/> on the stand-in, on bitmaps of bright
    /// figures on black: a body 3 pixels wide and 14 high, with arms 9 pixels wide and 2 high.
    /// </summary>
    public class SkeletonTrackingApiTests : InTemporaryFolder
    {
        private static readonly Color Grey = Color.FromArgb(160, 160, 160);

        /// <summary>
        /// No key file prints the hint and throws; an existing key file is refused.
        /// </summary>
        [Fact]
        public void ActivationIsChecked()
        {
            NativeException missing = null;
            string output = ConsoleOutputOf(() => missing = Assert.Throws<NativeException>(() => new SkeletonApi(this.folder)));
            Assert.Equal(ReturnCode.CM_FILE_DOES_NOT_EXIST, missing.ReturnCode);
            Assert.Contains("Activation key does not exist", output);

            this.Touch("selvivio_skeleton_tracking.cmkey");
            NativeException refused = Assert.Throws<NativeException>(() => new SkeletonApi(this.folder));
            Assert.Equal(ReturnCode.CM_INVALID_ACTIVATION_KEY, refused.ReturnCode);
        }

        /// <summary>
        /// Pipeline 0 gives one untracked skeleton per figure, from a Bitmap and from a raw buffer alike.
        /// </summary>
        [Fact]
        public void RunSkeletonTrackingFindsEachFigure()
        {
            using (SkeletonApi api = this.Loaded())
            using (Bitmap picture = Frame((2, 2, Color.White), (20, 5, Color.White)))
            using (ImageDataWrapper raw = new ImageDataWrapper(picture))
            {
                Bitmap bitmap = picture;
                api.RunSkeletonTracking(ref bitmap, 256, out List<SkeletonApi.SkeletonKeypoints> skeletons);
                Assert.Equal(new[] { Expected(2, 2, 1f, -1), Expected(20, 5, 1f, -1) }, skeletons.Select(Describe));
                api.RunSkeletonTracking(raw.image.data, 30, 24, 3, 256, out List<SkeletonApi.SkeletonKeypoints> fromRaw);
                Assert.Equal(skeletons.Select(Describe), fromRaw.Select(Describe));
            }
        }

        /// <summary>
        /// A network height below 1, and estimating before a model is loaded, throw.
        /// </summary>
        [Fact]
        public void EstimationChecksItsInput()
        {
            using (Bitmap picture = Frame((2, 2, Color.White)))
            {
                Bitmap bitmap = picture;
                using (SkeletonApi api = this.Loaded())
                {
                    NativeException height = Assert.Throws<NativeException>(() => api.RunSkeletonTracking(ref bitmap, 0, out _));
                    Assert.Equal(ReturnCode.CM_INVALID_ARGUMENT, height.ReturnCode);
                }

                using (SkeletonApi api = BehindActivation.SkeletonTracking())
                {
                    NativeException notLoaded = Assert.Throws<NativeException>(() => api.RunSkeletonTracking(ref bitmap, 256, out _));
                    Assert.Equal(ReturnCode.CM_ERROR, notLoaded.ReturnCode);
                }
            }
        }

        /// <summary>
        /// A figure that moves a little keeps its id and a new one gets the next; each pipeline
        /// counts its own ids, and clearing a pipeline's history starts them again.
        /// </summary>
        [Fact]
        public void TrackingKeepsIdsPerPipeline()
        {
            using (SkeletonApi api = this.Loaded())
            {
                Assert.Equal(new[] { 1 }, Ids(api, 1, (2, 2, Color.White)));
                Assert.Equal(new[] { 1, 2 }, Ids(api, 1, (3, 2, Color.White), (20, 5, Color.White)));
                Assert.Equal(new[] { 1 }, Ids(api, 2, (20, 5, Color.White)));
                api.ClearTrackingHistory(1);
                Assert.Equal(new[] { 1 }, Ids(api, 1, (20, 5, Color.White)));
            }
        }

        /// <summary>
        /// The Api's TrackingOptions reach each new context: a lower keypoint confidence tracks a
        /// grey figure that the defaults leave untracked, and the cloud method is unavailable here.
        /// </summary>
        [Fact]
        public void TrackingOptionsReachTheContext()
        {
            using (SkeletonApi defaults = this.Loaded())
            using (SkeletonApi lenient = this.Loaded(new SkeletonApi.TrackingOptions(CM_SKEL_TrackingMethod.CM_TRACKING_FULLBODY_EDGE, "") { minKeypointConfidence = 0.5f }))
            using (SkeletonApi cloud = this.Loaded(new SkeletonApi.TrackingOptions(CM_SKEL_TrackingMethod.CM_TRACKING_FULLBODY_CLOUD, "key")))
            {
                Assert.Equal(new[] { -1 }, Ids(defaults, 1, (2, 2, Grey)));
                Assert.Equal(new[] { 1 }, Ids(lenient, 1, (2, 2, Grey)));
                NativeException exception = Assert.Throws<NativeException>(() => Ids(cloud, 1, (2, 2, Color.White)));
                Assert.Equal(ReturnCode.CM_CLOUD_TRACKING_UNAVAILABLE, exception.ReturnCode);
            }
        }

        /// <summary>
        /// A started request gives the sync call's skeletons, tracked when waited for with a
        /// pipeline; a wait with nothing started times out.
        /// </summary>
        [Fact]
        public void AsyncRequestGivesTheSameSkeletons()
        {
            using (SkeletonApi api = this.Loaded())
            using (Bitmap picture = Frame((2, 2, Color.White), (20, 5, Color.White)))
            {
                Bitmap bitmap = picture;
                CM_SkeletonTrackingAsyncRequestHandle request = api.CreateAsyncRequestHandle();
                api.StartSkeletonTrackingAsync(ref bitmap, 256, request);
                api.WaitForSkeletonResults(request, 0, out List<SkeletonApi.SkeletonKeypoints> skeletons);
                Assert.Equal(new[] { Expected(2, 2, 1f, -1), Expected(20, 5, 1f, -1) }, skeletons.Select(Describe));
                api.StartSkeletonTrackingAsync(ref bitmap, 256, request);
                api.WaitForSkeletonResultsAndTrack(ref bitmap, request, 0, out skeletons, 1);
                Assert.Equal(new[] { 1, 2 }, skeletons.Select(skeleton => skeleton.id));
                NativeException exception = Assert.Throws<NativeException>(() => api.WaitForSkeletonResults(request, 0, out _));
                Assert.Equal(ReturnCode.CM_TIMEOUT, exception.ReturnCode);
                api.DisposeAsyncRequestHandle(ref request);
                Assert.Equal(IntPtr.Zero, request.DangerousGetHandle());
            }
        }

        /// <summary>
        /// Dispose destroys the handle.
        /// </summary>
        [Fact]
        public void DisposeClosesTheHandle()
        {
            SkeletonApi api = BehindActivation.SkeletonTracking();
            api.Dispose();
            Assert.True(api.Handle.IsClosed);
            Assert.Equal(IntPtr.Zero, api.Handle.DangerousGetHandle());
        }

        /// <summary>
        /// A 30x24 black frame with the given figures, each at its top-left corner.
        /// </summary>
        private static Bitmap Frame(params (int x, int y, Color color)[] figures)
        {
            Bitmap bitmap = new Bitmap(30, 24, PixelFormat.Format24bppRgb);
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                graphics.Clear(Color.Black);
                foreach (var (x, y, color) in figures)
                {
                    using (Brush brush = new SolidBrush(color))
                    {
                        graphics.FillRectangle(brush, x + 3, y, 3, 14);
                        graphics.FillRectangle(brush, x, y + 3, 9, 2);
                    }
                }
            }

            return bitmap;
        }

        /// <summary>
        /// Head, left hand, centre, right hand and feet of the figure at x, y.
        /// </summary>
        private static string Expected(int x, int y, float confidence, int id)
        {
            double[] xs = { x + 3, x, x + 4, x + 8, x + 3 };
            double[] ys = { y, y + 3, (float)(y + (315.0 / 54)), y + 3, y + 13 };
            return Describe(new SkeletonApi.SkeletonKeypoints
            {
                listJoints = xs.Zip(ys, (jointX, jointY) => new SkeletonApi.Coordinate(jointX, jointY)).ToList(),
                listConfidences = Enumerable.Repeat(confidence, 5).ToList(),
                id = id,
            });
        }

        private static string Describe(SkeletonApi.SkeletonKeypoints skeleton)
        {
            return skeleton.id + ":" + string.Concat(skeleton.listJoints.Zip(skeleton.listConfidences, (joint, confidence) => string.Format(
                CultureInfo.InvariantCulture, " ({0:0.###},{1:0.###},{2:0.###})", joint.x, joint.y, confidence)));
        }

        private static IEnumerable<int> Ids(SkeletonApi api, int pipelineID, params (int x, int y, Color color)[] figures)
        {
            using (Bitmap picture = Frame(figures))
            {
                Bitmap bitmap = picture;
                api.RunSkeletonTracking(ref bitmap, 256, out List<SkeletonApi.SkeletonKeypoints> skeletons, pipelineID);
                return skeletons.Select(skeleton => skeleton.id).ToArray();
            }
        }

        private SkeletonApi Loaded(SkeletonApi.TrackingOptions trackingOptions = null)
        {
            SkeletonApi api = BehindActivation.SkeletonTracking(trackingOptions);
            api.LoadModel(TargetComputeDevice.CM_CPU, this.Touch("skeleton.xml"));
            return api;
        }
    }
}
