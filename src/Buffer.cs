namespace Selvivio
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// C# friendly Buffer type equivalent to CM_Buffer
    /// </summary>
    public struct Buffer
    {
        /// <summary>
        /// Dimension order follows layout: [h,w,c] for CM_HWC, [c,w,h] for CM_CWH, [c,h,w] for
        /// CM_CHW.
        /// </summary>
        public float[,,] buffer;
        /// <summary>
        /// Tells which index order buffer uses. Indices from one layout must not be applied to
        /// another.
        /// </summary>
        public MemoryOrder layout;
        /// <summary>
        /// Copied from cLayerName. It names the network output this buffer came from.
        /// </summary>
        public string layername;
    }

    /// <summary>
    /// Representing CM_Buffer type compatible with C++ for the
    /// underlying data (row-major order) of an &quot;image&quot;.
    /// </summary>
    public struct CM_Buffer
    {
        /// <summary>
        /// Buffer for the underlying raw outputBuffer (row-major order).
        /// Only CM_FLOAT32 is supported.
        /// </summary>
        public IntPtr fpBuffer;

        /// <summary>
        /// The size of fpBuffer in bytes.
        /// </summary>
        public int nBufferSize;

        /// <summary>
        /// The width of fpBuffer in case it represents an image.
        /// Is 0 in case it represents something else.
        /// </summary>
        public int nWidth;

        /// <summary>
        /// The height of fpBuffer in case it represents an image.
        /// Is 0 in case it represents something else.
        /// </summary>
        public int nHeight;

        /// <summary>
        /// The number of channels of fpBuffer in case it represents an image.
        /// Is 0 in case it represents something else.
        /// </summary>
        public int nChannels;

        /// <summary>
        /// MemoryOrder.
        /// </summary>
        public int bufferLayout;

        /// <summary>
        /// Some description of the outputBuffer. 
        /// E.g. "features_256", "features_512", etc.
        /// </summary>
        public string cLayerName;
    }

    /// <summary>
    /// CM_OutputBuffer struct.
    /// </summary>
    public struct CM_OutputBuffer
    {
        /// <summary>
        /// Output buffers - 
        /// where each (uint32_t nNumberOfOutputBuffers) element represents a CM_Buffer.
        /// </summary>
        public IntPtr buffers;

        /// <summary>
        /// Number of output buffers.
        /// </summary>
        public int nNumberOfOutputBuffers;
    }

    /// <summary>
    /// CM_Image struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct CM_Image
    {
        /// <summary>
        /// Image data - OpenCV-compatible image data.
        /// Random data -> must be allocated to the size of data * nWidth * nHeight * nChannels.
        /// </summary>
        public IntPtr data;

        /// <summary>
        /// Data type.
        /// Supported data types : CM_UINT8 , CM_FLOAT32.
        /// </summary>
        public int dataType;

        /// <summary>
        /// Image width.
        /// </summary>
        public int nWidth;

        /// <summary>
        /// Image height.
        /// </summary>
        public int nHeight;

        /// <summary>
        /// Number of channels.
        /// </summary>
        public int nChannels;

        /// <summary>
        /// Image stride - how many bytes are used per image row.
        /// </summary>
        public int nStride;

        /// <summary>
        /// Image layout.
        /// </summary>
        public int imageLayout;
    }

    /// <summary>
    /// Plugin type.
    /// </summary>
    public enum Plugin
    {
        /// <summary>
        /// Indicates an Intel plugin.
        /// </summary>
        CM_INTEL_PLUGIN,

        /// <summary>
        /// Indicates an unimplemented plugin.
        /// </summary>
        CM_UNIMPLEMENTED_PLUGIN,
    }

    /// <summary>
    /// Target device types.
    /// </summary>
    public enum TargetComputeDevice
    {
        /// <summary>
        /// Indicates a cpu device.
        /// </summary>
        CM_CPU,

        /// <summary>
        /// Indicates a cuda device.
        /// </summary>
        CM_GPU,

        /// <summary>Indicates a myriad device.
        /// </summary>
        CM_MYRIAD,
    }

    /// <summary>
    /// Logging levels.
    /// </summary>
    public enum LogLevel
    {
        /// <summary>
        /// Debug level
        /// </summary>
        CM_LL_DEBUG = 1,

        /// <summary>
        /// Info level [default]
        /// </summary>
        CM_LL_INFO,

        /// <summary>
        /// Warning level
        /// </summary>
        CM_LL_WARNING,

        /// <summary>
        /// Error level
        /// </summary>
        CM_LL_ERROR,

        /// <summary>
        /// Fatal level
        /// </summary>
        CM_LL_FATAL,
    };

    /// <summary>
    /// Return codes of selvivio.
    /// </summary>
    public enum ReturnCode
    {
        /// <summary>
        /// Values are positional and must match the native codes. CM_SUCCESS must stay 0, because
        /// ErrorHandler and ReleaseHandle compare against it and a default ReturnCode equals it.
        /// </summary>
        CM_SUCCESS = 0,
        /// <summary>
        /// Generic failure. ErrorHandler reports it as a selvivio error.
        /// </summary>
        CM_ERROR,
        /// <summary>
        /// Both Api constructors print a missing-key hint to the console for this code before the
        /// exception is thrown.
        /// </summary>
        CM_FILE_DOES_NOT_EXIST,
        CM_INVALID_ARGUMENT,
        /// <summary>
        /// The skeleton tracking Api prints the same missing-key hint for this code as for
        /// CM_FILE_DOES_NOT_EXIST.
        /// </summary>
        CM_INVALID_ACTIVATION_KEY,
        CM_TIMEOUT,
        CM_ACTIVATION_FAILED,
        CM_CLOUD_TRACKING_UNAVAILABLE,
        /// <summary>
        /// The last code with a dedicated message. Any code added after it falls to the generic
        /// ErrorHandler message until a case is added there.
        /// </summary>
        CM_NOT_IMPLEMENTED,
    };

    /// <summary>
    /// Data type.
    /// </summary>
    public enum DataType
    {
        /// <summary>
        /// CM_UINT8.
        /// </summary>
        CM_UINT8,

        /// <summary>
        /// CM_INT8.
        /// </summary>
        CM_INT8,

        /// <summary>
        /// CM_UINT16.
        /// </summary>
        CM_UINT16,

        /// <summary>
        /// CM_INT16.
        /// </summary>
        CM_INT16,

        /// <summary>
        /// CM_FLOAT16.
        /// </summary>
        CM_FLOAT16,

        /// <summary>
        /// CM_FLOAT32.
        /// </summary>
        CM_FLOAT32,

        /// <summary>
        /// CM_FLOAT64.
        /// </summary>
        CM_FLOAT64,
    }

    /// <summary>
    /// Memory order.
    /// </summary>
    public enum MemoryOrder
    {
        /// <summary>
        /// Row-major.
        /// </summary>
        CM_HWC,

        /// <summary>
        /// Interleaved.
        /// </summary>
        CM_CWH,

        /// <summary>
        /// Row-major by channel.
        /// </summary>
        CM_CHW,

    }
}
