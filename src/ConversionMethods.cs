/*
 * Copies one native float result buffer into a managed three-dimensional array whose axis order
 * follows the buffer's memory layout, so the caller can release the native memory afterwards.
 */
namespace Selvivio
{
    using System;

    internal static class ConversionMethods
    {
        internal static unsafe Buffer CopyToManaged(CM_Buffer buffer)
        {
            Buffer bufferInManagedFormat = new Buffer();
            bufferInManagedFormat.layout = (MemoryOrder)buffer.bufferLayout;
            // The array shape mirrors the layout: HWC gives [height, width, channels], CWH gives
            // [channels, width, height], CHW gives [channels, height, width]; any other layout
            // value throws this namespace's Exception, which also prints its message.
            if (bufferInManagedFormat.layout == MemoryOrder.CM_HWC)
                bufferInManagedFormat.buffer = new float[buffer.nHeight, buffer.nWidth, buffer.nChannels];
            else if (bufferInManagedFormat.layout == MemoryOrder.CM_CWH)
                bufferInManagedFormat.buffer = new float[buffer.nChannels, buffer.nWidth, buffer.nHeight];
            else if (bufferInManagedFormat.layout == MemoryOrder.CM_CHW)
                bufferInManagedFormat.buffer = new float[buffer.nChannels, buffer.nHeight, buffer.nWidth];
            else
                throw new Exception("Unknown memory layout");

            bufferInManagedFormat.layername = buffer.cLayerName;
            // The source is read as packed 32-bit floats; how many are read comes from the three
            // dimensions alone, and a zero dimension copies nothing.
            float* src = (float*)buffer.fpBuffer.ToPointer();
            if (bufferInManagedFormat.layout == MemoryOrder.CM_HWC)
            {
                // For height 2, width 3 and channels 4 the strides are {12, 4}, so element [1, 2,
                // 3] reads src[12 + 8 + 3] = src[23], the last of 24 floats.
                int[] stride = new int[] { buffer.nWidth * buffer.nChannels, buffer.nChannels };
                for (int h = 0; h < buffer.nHeight; h++)
                    for (int w = 0; w < buffer.nWidth; w++)
                        for (int c = 0; c < buffer.nChannels; c++)
                            bufferInManagedFormat.buffer[h, w, c] = src[h * stride[0] + w * stride[1] + c];
            }
            else if (bufferInManagedFormat.layout == MemoryOrder.CM_CWH)
            {
                int[] stride = new int[] { buffer.nWidth * buffer.nHeight, buffer.nHeight };
                for (int c = 0; c < buffer.nChannels; c++)
                    for (int w = 0; w < buffer.nWidth; w++)
                        for (int h = 0; h < buffer.nHeight; h++)
                            bufferInManagedFormat.buffer[c, w, h] = src[c * stride[0] + w * stride[1] + h];
            }
            else if (bufferInManagedFormat.layout == MemoryOrder.CM_CHW)
            {
                // In every layout the last index is the contiguous one, so it steps by 1.
                int[] stride = new int[] { buffer.nHeight * buffer.nWidth, buffer.nWidth };
                for (int c = 0; c < buffer.nChannels; c++)
                    for (int h = 0; h < buffer.nHeight; h++)
                        for (int w = 0; w < buffer.nWidth; w++)
                            bufferInManagedFormat.buffer[c, h, w] = src[c * stride[0] + h * stride[1] + w];
            }
            else
            {
                throw new Exception("Unknown memory layout");
            }

            return bufferInManagedFormat;
        }
    }
}
