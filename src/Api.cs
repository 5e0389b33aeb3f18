namespace Selvivio
{
    using System;
    using System.Drawing;
    using System.Runtime.ConstrainedExecution;
    using System.Runtime.InteropServices;
    using System.Security;
    using System.Security.Permissions;

    /// <summary>
    /// Class that acts as the C# interface for applications
    /// to interact with the native selvivio library.
    /// This is the main interface for communicating with the Selvivio components.
    /// </summary>
    /// <seealso cref="Selvivio.DisposableApi{Selvivio.CM_SafeHandle}" />
    public class Api : DisposableApi<CM_SafeHandle>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Api" />
        /// Create a new obj with the actual handle/
        /// </summary>
        /// <param name="plugin">The plugin (eg: CM_INTEL_PLUGIN).</param>
        /// <param name="licenseKeyFile">The path to the license (.lic) file.</param>
        /// <param name="activationKeyFile">The path to the activation key (.cmkey).</param>
        public Api(Plugin plugin, string licenseKeyFile, string activationKeyFile)
        {
            // If creation fails, ErrorHandler throws before a SafeHandle is built, so Handle stays
            // null.
            IntPtr handle = IntPtr.Zero;
            ReturnCode returnCode = NativeMethods.cm_create_handle(out handle, plugin, licenseKeyFile, activationKeyFile);
            // Only CM_FILE_DOES_NOT_EXIST gets an extra console hint. The exception below is
            // thrown for every failure code.
            if (returnCode == ReturnCode.CM_FILE_DOES_NOT_EXIST)
            {
                Console.WriteLine("Activation key does not exist. Please try again with a valid key.");
            }
            ErrorHandler.Handle(returnCode);
            this.Handle = new CM_SafeHandle(handle);
        }

        /// <summary>
        /// Initializes a new instance for async response
        /// </summary>
        /// <returns>CM_AsyncRequestHandle</returns>
        public CM_AsyncRequestHandle CreateAsyncRequestHandle()
        {
            // The returned CM_AsyncRequestHandle owns the native async handle. Release it with
            // Dispose or DisposeAsyncRequestHandle.
            IntPtr asyncRequestHandle = IntPtr.Zero;
            ErrorHandler.Handle(NativeMethods.cm_create_async_inference_handle(
                this.Handle, out asyncRequestHandle));
            return new CM_AsyncRequestHandle(asyncRequestHandle);
        }

        /// <summary>
        /// Initialise the logger responsible for logging all native code messages.
        /// This function simply wraps the cm_initialise_logging C API function.
        /// </summary>
        /// <param name="loggingLevel">Logging level.</param>
        /// <param name="bWriteToConsole">Set to true to print error messages on the console.</param>
        /// <param name="logFolder">
        /// Log folder that will contain the trace file selvivio_native_<start_date_time>.log. 
        /// The directory name has to be specified. It shall end with either “/” or “\\”. 
        /// For instance, “c:/my_working_space/log/” or “/home/user/development/log/”.
        /// If no directory name is specified, the files are created inside the directory <install dir>/logs.
        /// </param>
        public static void InitialiseLogging(
            LogLevel loggingLevel, bool bWriteToConsole, string logFolder = "")
        {
            // Needs no Api handle, so it is static and can be called without an instance.
            ReturnCode returnCode = NativeMethods.cm_initialise_logging(loggingLevel, bWriteToConsole, logFolder);
            if (returnCode != ReturnCode.CM_SUCCESS)
            {
                Console.WriteLine("Logging was not initialized. ");
                ErrorHandler.Handle(returnCode);
            }
        }

        /// <summary>
        /// Load the inference model onto the hardware specified.
        /// </summary>
        /// <param name="device">The device on which the inference has to be run.</param>
        /// <param name="pathToDNNModel">The path to DNN model.</param>
        public void LoadModel(TargetComputeDevice device, string pathToDNNModel)
        {
            ErrorHandler.Handle(
                NativeMethods.cm_load_model(this.Handle, device, pathToDNNModel));
        }

        /// <summary>
        /// Synchronous inference of DNN.
        /// This function simply wraps the cm_infer_and_get_result_sync C API function.
        /// </summary>
        /// <param name="inputImage">The input image.</param>
        /// <param name="buffers">The output DNN result buffers.</param>
        public void InferResults(Bitmap inputImage, out Buffer[] buffers)
        {
            // The image is copied into unmanaged memory for the call and freed when the using
            // block ends, after the native call has returned.
            using (ImageDataWrapper image = new ImageDataWrapper(inputImage))
            {
                CM_OutputBuffer nativeOutput = new CM_OutputBuffer();
                /* Call the C library directly */
                ErrorHandler.Handle(NativeMethods.cm_infer_and_get_result_sync(this.Handle, image.image, out nativeOutput));
                // Every output buffer is copied into managed arrays before
                // cm_release_output_buffer frees the native memory. The returned buffers therefore
                // stay valid afterwards.
                buffers = new Buffer[nativeOutput.nNumberOfOutputBuffers];
                for (int index = 0; index < nativeOutput.nNumberOfOutputBuffers; index++)
                {
                    // Buffers lie back to back in native memory, and buffer i starts i *
                    // Marshal.SizeOf(CM_Buffer) bytes in. On 64-bit the struct is 40 bytes, so
                    // buffer 2 starts at byte 80.
                    CM_Buffer nativeBuffer = (CM_Buffer)Marshal.PtrToStructure(
                        nativeOutput.buffers + (index * Marshal.SizeOf(typeof(CM_Buffer))),
                        typeof(CM_Buffer));
                    buffers[index] = ConversionMethods.CopyToManaged(nativeBuffer);
                }
                // Frees the native result only after all buffers have been copied out.
                NativeMethods.cm_release_output_buffer(ref nativeOutput);
            }
        }
        
        /// <summary>
        /// Request inference for the given image to run asynchronously.
        /// </summary>
        /// <param name="bitmap">The input image.</param>
        /// <param name="asyncRequestHandle">The async request handle.</param>

        public void RequestInference(ref Bitmap bitmap, ref CM_AsyncRequestHandle asyncRequestHandle)
        {
            // The image copy lives only for the duration of cm_request_inference. It is freed when
            // this method returns, before the result is awaited.
            using (ImageDataWrapper image = new ImageDataWrapper(bitmap))
            {
                ErrorHandler.Handle(NativeMethods.cm_request_inference(
                    this.Handle, asyncRequestHandle, image.image));
            }
        }

        /// <summary>
        /// Wait until results are available for a specific request.
        /// </summary>
        /// <param name="asyncRequestHandle">The async request handle.</param>
        /// <param name="timeout">
        /// The time (in milliseconds) to be waited for the response.
        /// If the value is 0, then the function ends without waiting (NOT BLOCKING).
        /// If the value is std::numeric_limits<uint32_t>::max (), then the function is blocking.
        /// I.e. it exits only when the results are available.
        /// Any other value ends the function when the specified time delay
        /// has elapsed since the function was invoked. 
        /// </param>
        /// <param name="buffers">The output DNN results</param>
        public void WaitForResult(
            ref CM_AsyncRequestHandle asyncRequestHandle,
            int timeout,
            out Buffer[] buffers)
        {
            // A timeout of 0 returns without waiting. A CM_TIMEOUT result surfaces as a
            // NativeException rather than as an empty array.
            CM_OutputBuffer nativeOutput = new CM_OutputBuffer();
            ErrorHandler.Handle(NativeMethods.cm_wait_for_result(this.Handle, asyncRequestHandle, out nativeOutput, timeout));
            buffers = new Buffer[nativeOutput.nNumberOfOutputBuffers];
            for (int index = 0; index < nativeOutput.nNumberOfOutputBuffers; index++)
            {
                CM_Buffer nativeBuffer = (CM_Buffer)Marshal.PtrToStructure(
                    nativeOutput.buffers + (index * Marshal.SizeOf(typeof(CM_Buffer))),
                    typeof(CM_Buffer));
                buffers[index] = ConversionMethods.CopyToManaged(nativeBuffer);
            }
            NativeMethods.cm_release_output_buffer(ref nativeOutput);
        }

        /// <summary>
        /// Wait until results are available for a specific request.
        /// This method does not convert the result into C# types.
        /// </summary>
        /// <remarks>
        /// This method should be used only when the caller does know the internal
        /// memory layout as defined by the run-time library's included inference network.
        /// </remarks>
        /// <param name="asyncRequestHandle">The async request handle.</param>
        /// <param name="timeout">
        /// The time (in milliseconds) to be waited for the response.
        /// If the value is 0, then the function ends without waiting (NOT BLOCKING).
        /// If the value is std::numeric_limits<uint32_t>::max (), then the function is blocking.
        /// I.e. it exits only when the results are available.
        /// Any other value ends the function when the specified time delay
        /// has elapsed since the function was invoked. 
        /// </param>
        /// <param name="nativeOutputBuffer">The output DNN results buffer.</param>
        public void WaitForResultNative(
            CM_AsyncRequestHandle asyncRequestHandle,
            int timeout,
            out CM_OutputBuffer nativeOutputBuffer)
        {
            // Hands the native buffer to the caller unconverted. Pass it to ReleaseOutputBuffer
            // once it has been read.
            ErrorHandler.Handle(NativeMethods.cm_wait_for_result(
                this.Handle, asyncRequestHandle, out nativeOutputBuffer, timeout));
        }

        /// <summary>
        /// Release the output buffers.
        /// Must be used only with CM_OutputBuffer generated using WaitForResultNative.
        /// </summary>
        /// <param name="nativeOutputBuffer">The output buffer.</param>
        public void ReleaseOutputBuffer(ref CM_OutputBuffer nativeOutputBuffer)
        {
            // Unlike InferResults, this path checks the release return code and throws on failure.
            ErrorHandler.Handle(
                NativeMethods.cm_release_output_buffer(ref nativeOutputBuffer));
        }

        /// <summary>
        /// Disposes async request handle
        /// </summary>
        /// <param name="asyncRequestHandle">AsyncRequestHandle</param>
        public void DisposeAsyncRequestHandle(ref CM_AsyncRequestHandle asyncRequestHandle)
        {
            // The caller's variable still refers to the disposed handle afterwards.
            asyncRequestHandle.Dispose();
        }
    }
}
