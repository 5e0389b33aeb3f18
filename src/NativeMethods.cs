namespace Selvivio
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Class to store all the P/INVOKE methods required to intereact with the C# code
    /// </summary>
    internal static class NativeMethods
    {
        // name of the native dll
        private const string dllName = "selvivio_engine.dll";

        /// <summary>
        /// Copies count bytes and is exported by the C runtime with the cdecl convention. The image
        /// wrappers call it once per row. Handle parameters in this class are SafeHandles, so the
        /// marshaler keeps each handle from being released while a call runs. String parameters are
        /// marshaled as ANSI, so characters outside the current code page are replaced before they
        /// reach the native library.
        /// </summary>
        [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr memcpy(
        IntPtr dest, IntPtr src, int count);

        /// <summary>
        /// Create a unique selvivio handle that identifies the library client.
        /// </summary>
        /// <param name="handle">The handle (in/out variable)</param>
        /// <param name="plugin">Plugin type.</param>
        /// <param name="licenseKeyFile">Path/to/license key file.</param>
        /// <param name="activationKeyFile">Path/to/activation key file.</param>
        /// <returns>Selvivio return code <see cref="ReturnCode"/></returns>
        [DllImport(dllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        internal static extern ReturnCode cm_create_handle(out IntPtr handle, Plugin plugin, string licenseKeyFile, string activationKeyFile);

        /// <summary>
        /// Create unique async inference handle.
        /// Multiple async requests may be made for a given cm_handle.
        /// </summary>
        /// <param name="handle">A unique selvivio handle that identifies the library client.</param>
        /// <param name="asyncRequestHandle">A secondary handle needed for an async request.</param>
        /// <returns>Selvivio return code.<see cref="ReturnCode"/></returns>
        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern ReturnCode cm_create_async_inference_handle(
            CM_SafeHandle handle, out IntPtr asyncRequestHandle);

        /// <summary>
        /// Load the inference model onto the specified device.
        /// </summary>
        /// <param name="handle">A unique selvivio handle that identifies the library client.</param>
        /// <param name="eTargetComputeDevice">Eligible device target.</param>
        /// <param name="pathToDNNModel">Path to the DNN model.</param>
        /// <returns>Selvivio return code.<see cref="ReturnCode"/></returns>
        [DllImport(dllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        internal static extern ReturnCode cm_load_model(
            CM_SafeHandle handle,
            TargetComputeDevice eTargetComputeDevice,
            string pathToDNNModel);

        /// <summary>
        /// Synchronously infers results.
        /// </summary>
        /// <param name="handle">A unique selvivio handle that identifies the library client.</param>
        /// <param name="inputImage">Input image.</param>
        /// <param name="outputDataBuffer">Results.</param>
        /// <returns>Selvivio return code.<see cref="ReturnCode"/></returns>
        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern ReturnCode cm_infer_and_get_result_sync(
            CM_SafeHandle handle, CM_Image inputImage, out CM_OutputBuffer outputDataBuffer);

        /// <summary>
        /// Asynchronously infers results.
        /// </summary>
        /// <param name="handle">A unique selvivio handle that identifies the library client.</param>
        /// <param name="asyncRequestHandle">Second handle to track the async requests.</param>
        /// <param name="inputImage">Image to be inferred on</param>
        /// <returns>Selvivio return code.<see cref="ReturnCode"/></returns>
        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern ReturnCode cm_request_inference(
            CM_SafeHandle handle, CM_AsyncRequestHandle asyncRequestHandle, CM_Image inputImage);

        /// <summary>
        /// Destroys the handle of the library client.
        /// </summary>
        /// <param name="handle">A unique selvivio handle that identifies the library client.</param>
        /// <returns>Selvivio return code.<see cref="ReturnCode"/></returns>
        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern ReturnCode cm_destroy_handle(ref IntPtr handle);

        /// <summary>
        /// Destroys the handle of the async inference.
        /// </summary>
        /// <param name="asyncRequestHandle">A secondary handle needed for an async request.</param>
        /// <returns>Selvivio return code.<see cref="ReturnCode"/></returns>
        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern ReturnCode cm_destroy_async_inference_handle(ref IntPtr asyncRequestHandle);

        /// <summary>
        /// Cm wait for result.
        /// </summary>
        /// <param name="handle">A unique selvivio handle that identifies the library client.</param>
        /// <param name="asyncRequestHandle">A secondary handle needed for an async request.</param>
        /// <param name="outputBuffer">Output Buffer.</param>
        /// <param name="timeout">Timeout.</param>
        /// <returns>Selvivio return code.<see cref="ReturnCode"/></returns>
        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern ReturnCode cm_wait_for_result(
            CM_SafeHandle handle, CM_AsyncRequestHandle asyncRequestHandle, out CM_OutputBuffer outputBuffer, int timeout);

        /// <summary>
        /// Cms release output buffer.
        /// </summary>
        /// <param name="outputBuffer">Output Buffer.</param>
        /// <returns>Selvivio return code.<see cref="ReturnCode"/></returns>
        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern ReturnCode cm_release_output_buffer(ref CM_OutputBuffer outputBuffer);

        /// <summary>
        /// Cms the initialise logging.
        /// </summary>
        /// <param name="logLevel">Logging level.</param>
        /// <param name="bWriteToConsole">Flag for printing messages to console.</param>
        /// <param name="logFolder">Folder for storing the logs.</param>
        /// <returns>Selvivio return code.<see cref="ReturnCode"/></returns>
        [DllImport(dllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        internal static extern ReturnCode cm_initialise_logging(LogLevel logLevel, bool bWriteToConsole, string logFolder);
    }
}
