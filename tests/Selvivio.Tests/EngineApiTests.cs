/*
 * Exercises the Api wrapper against files created in the temporary folder: activation checks,
 * logging setup, model loading, synchronous and asynchronous inference, and the release of handles
 * and native output buffers. Each test gets its engine from BehindActivation.Engine and loads a
 * touched model file before it infers. Failing input is checked through the ReturnCode of the
 * thrown NativeException. Picture and AssertImage supply a small bitmap whose pixels all differ,
 * so any index mix-up in the three returned layouts shows up as a wrong byte. The log checks read
 * the one selvivio_native_*.log file, so they depend on logging having been initialised into this
 * test's folder.
 */
namespace Selvivio.Tests
{
    using System;
    using System.Drawing;
    using System.Drawing.Imaging;
    using System.IO;
    using System.Linq;
    using Xunit;
    using Buffer = Selvivio.Buffer;

    /// <summary>
    /// Tests of the jobs of <see cref="Api"/> on the engine's stand-in, with files in a temporary folder.
    /// </summary>
    public class EngineApiTests : InTemporaryFolder
    {
        /// <summary>
        /// A missing activation file prints the hint and throws; existing files are refused.
        /// </summary>
        [Fact]
        public void ActivationIsChecked()
        {
            string license = this.Touch("key.lic");
            NativeException missing = null;
            // The exception is stored in a local from inside the lambda so that both the exception
            // and the text returned by ConsoleOutputOf can be checked afterwards.
            string output = ConsoleOutputOf(() => missing = Assert.Throws<NativeException>(
                () => new Api(Plugin.CM_INTEL_PLUGIN, license, Path.Combine(this.folder, "missing.cmkey"))));
            Assert.Equal(ReturnCode.CM_FILE_DOES_NOT_EXIST, missing.ReturnCode);
            Assert.Contains("Activation key does not exist", output);
            // A key file that exists but was only touched gives CM_INVALID_ACTIVATION_KEY rather
            // than CM_FILE_DOES_NOT_EXIST.
            NativeException refused = Assert.Throws<NativeException>(
                () => new Api(Plugin.CM_INTEL_PLUGIN, license, this.Touch("key.cmkey")));
            Assert.Equal(ReturnCode.CM_INVALID_ACTIVATION_KEY, refused.ReturnCode);
        }

        /// <summary>
        /// The log file lands in the given folder with a line for a later call; a missing folder throws.
        /// </summary>
        [Fact]
        public void InitialiseLoggingWritesTheLogFile()
        {
            // Logging is set up before the engine is built, so the LoadModel call below is written
            // to the log in this folder.
            Api.InitialiseLogging(LogLevel.CM_LL_INFO, false, this.folder + "/");
            using (Api api = BehindActivation.Engine())
            {
                api.LoadModel(TargetComputeDevice.CM_CPU, this.Touch("model.xml"));
            }

            // Single requires exactly one matching log file in the folder, so finding none or two
            // fails the test.
            string log = Directory.GetFiles(this.folder, "selvivio_native_*.log").Single();
            // The expected text ties the INFO level to cm_load_model, which the LoadModel call
            // above should have logged.
            Assert.Contains("INFO cm_load_model 0", File.ReadAllText(log));
            // A log folder that does not exist is refused with the same code as a missing file.
            NativeException exception = Assert.Throws<NativeException>(
                () => Api.InitialiseLogging(LogLevel.CM_LL_INFO, false, Path.Combine(this.folder, "missing")));
            Assert.Equal(ReturnCode.CM_FILE_DOES_NOT_EXIST, exception.ReturnCode);
        }

        /// <summary>
        /// InferResults gives three buffers, each holding the pixels' bytes in its own index order.
        /// </summary>
        [Fact]
        public void InferResultsGivesTheImageInEachLayout()
        {
            using (Api api = BehindActivation.Engine())
            using (Bitmap bitmap = Picture())
            {
                api.LoadModel(TargetComputeDevice.CM_CPU, this.Touch("model.xml"));
                api.InferResults(bitmap, out Buffer[] buffers);
                AssertImage(bitmap, buffers);
            }
        }

        /// <summary>
        /// Inference before a model is loaded, and loading a missing model, throw.
        /// </summary>
        [Fact]
        public void InferenceNeedsALoadedModel()
        {
            using (Api api = BehindActivation.Engine())
            using (Bitmap bitmap = Picture())
            {
                // Loading a missing file leaves the engine without a model, so the inference below
                // fails with the general CM_ERROR.
                NativeException missing = Assert.Throws<NativeException>(
                    () => api.LoadModel(TargetComputeDevice.CM_CPU, Path.Combine(this.folder, "missing.xml")));
                Assert.Equal(ReturnCode.CM_FILE_DOES_NOT_EXIST, missing.ReturnCode);
                NativeException notLoaded = Assert.Throws<NativeException>(() => api.InferResults(bitmap, out Buffer[] buffers));
                Assert.Equal(ReturnCode.CM_ERROR, notLoaded.ReturnCode);
            }
        }

        /// <summary>
        /// A request's result is handed over once and its native buffers released; the next wait times out.
        /// Disposing the request closes it.
        /// </summary>
        [Fact]
        public void AsyncRequestGivesTheSameBuffers()
        {
            Api.InitialiseLogging(LogLevel.CM_LL_INFO, false, this.folder + "/");
            using (Api api = BehindActivation.Engine())
            using (Bitmap picture = Picture())
            {
                // RequestInference takes the bitmap and the request by ref, and a using variable
                // cannot be passed by ref, so a copy of the reference is used. It is still the
                // same object that the using statement disposes.
                Bitmap bitmap = picture;
                api.LoadModel(TargetComputeDevice.CM_CPU, this.Touch("model.xml"));
                CM_AsyncRequestHandle request = api.CreateAsyncRequestHandle();
                api.RequestInference(ref bitmap, ref request);
                // With a wait time of 0, this first wait still yields the finished result. The
                // second wait below times out because the result has already been handed over.
                api.WaitForResult(ref request, 0, out Buffer[] buffers);
                AssertImage(bitmap, buffers);
                string log = Directory.GetFiles(this.folder, "selvivio_native_*.log").Single();
                // The release line shows that WaitForResult freed the native output buffers before
                // returning the managed Buffers.
                Assert.Contains("INFO cm_release_output_buffer 0", File.ReadAllText(log));
                NativeException exception = Assert.Throws<NativeException>(
                    () => api.WaitForResult(ref request, 0, out buffers));
                Assert.Equal(ReturnCode.CM_TIMEOUT, exception.ReturnCode);
                // After disposal the request is closed and holds IntPtr.Zero.
                api.DisposeAsyncRequestHandle(ref request);
                Assert.True(request.IsClosed);
                Assert.Equal(IntPtr.Zero, request.DangerousGetHandle());
            }
        }

        /// <summary>
        /// WaitForResultNative hands over the native buffers; ReleaseOutputBuffer frees and zeroes them.
        /// </summary>
        [Fact]
        public void NativeResultIsReleased()
        {
            using (Api api = BehindActivation.Engine())
            using (Bitmap picture = Picture())
            using (CM_AsyncRequestHandle request = api.CreateAsyncRequestHandle())
            {
                Bitmap bitmap = picture;
                // A copy is needed again for the ref parameter, while request itself stays owned
                // by the using statement. WaitForResultNative takes it by value.
                CM_AsyncRequestHandle handle = request;
                api.LoadModel(TargetComputeDevice.CM_CPU, this.Touch("model.xml"));
                api.RequestInference(ref bitmap, ref handle);
                api.WaitForResultNative(request, 0, out CM_OutputBuffer output);
                // There is one native buffer per layout, matching the three that AssertImage
                // expects.
                Assert.Equal(3, output.nNumberOfOutputBuffers);
                Assert.NotEqual(IntPtr.Zero, output.buffers);
                // The struct is passed by ref, so the release can zero its pointer and count,
                // which the next line checks.
                api.ReleaseOutputBuffer(ref output);
                Assert.Equal((IntPtr.Zero, 0), (output.buffers, output.nNumberOfOutputBuffers));
            }
        }

        /// <summary>
        /// Dispose destroys the engine handle.
        /// </summary>
        [Fact]
        public void DisposeClosesTheHandle()
        {
            // The engine is not in a using block, so it is disposed explicitly and its handle is
            // inspected afterwards.
            Api api = BehindActivation.Engine();
            api.Dispose();
            Assert.True(api.Handle.IsClosed);
            Assert.Equal(IntPtr.Zero, api.Handle.DangerousGetHandle());
        }

        /// <summary>
        /// A 4x3 bitmap whose pixels all differ.
        /// </summary>
        private static Bitmap Picture()
        {
            Bitmap bitmap = new Bitmap(4, 3, PixelFormat.Format24bppRgb);
            for (int y = 0; y < 3; y++)
            {
                for (int x = 0; x < 4; x++)
                {
                    // The red value 10x+y runs from 0 to 32 and is unique across all 12 pixels.
                    // For example, x=2, y=1 gives R=21, G=52, B=107.
                    bitmap.SetPixel(x, y, Color.FromArgb((10 * x) + y, 50 + x, 100 + (7 * y)));
                }
            }

            return bitmap;
        }

        /// <summary>
        /// Checks that the buffers come in HWC, CWH, CHW order with matching layer names, and that
        /// each holds every pixel's bytes.
        /// </summary>
        private static void AssertImage(Bitmap bitmap, Buffer[] buffers)
        {
            Assert.Equal(new[] { MemoryOrder.CM_HWC, MemoryOrder.CM_CWH, MemoryOrder.CM_CHW }, buffers.Select(buffer => buffer.layout).ToArray());
            Assert.Equal(new[] { "hwc", "cwh", "chw" }, buffers.Select(buffer => buffer.layername));
            for (int y = 0; y < bitmap.Height; y++)
            {
                for (int x = 0; x < bitmap.Width; x++)
                {
                    Color pixel = bitmap.GetPixel(x, y);
                    // Channel 0 is blue, so the expected bytes run in B, G, R order.
                    byte[] bgr = { pixel.B, pixel.G, pixel.R };
                    for (int c = 0; c < 3; c++)
                    {
                        // Each index order follows its layout's letters. For example, the green
                        // byte of pixel x=2, y=1 sits at [1,2,1] in the CWH buffer and at [1,1,2]
                        // in the CHW buffer.
                        Assert.Equal(bgr[c], buffers[0].buffer[y, x, c]);
                        Assert.Equal(bgr[c], buffers[1].buffer[c, x, y]);
                        Assert.Equal(bgr[c], buffers[2].buffer[c, y, x]);
                    }
                }
            }
        }
    }
}
