namespace Selvivio
{
    using System;
    using System.Drawing;
    using System.Drawing.Imaging;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Class that holds the byte values of an image in memory and eventually disposes it.
    /// </summary>
    public class ImageDataWrapper : IDisposable
    {
        /// <summary>
        /// Set once cleanup has run, so the unmanaged copy is freed at most once, whether by
        /// Dispose or by the finalizer.
        /// </summary>
        private bool disposed = false;
        private CM_Image selvivioImage;

        /// <summary>
        /// Initializes a new instance of the <see cref="ImageDataWrapper"/> wrapper for a given bitmap.
        /// </summary>
        /// <param name="bitmap">The Bitmap that has to be handled. </param>
        public ImageDataWrapper(Bitmap bitmap)
        {
            // The copy below always produces tightly packed rows in height-width-channel order.
            // dataType and nStride are left at zero, so the image goes out as CM_UINT8, the first
            // DataType value.
            selvivioImage.imageLayout = (int)MemoryOrder.CM_HWC;
            selvivioImage.nChannels = 0;

            // The channel count doubles as bytes per pixel in the size and row copies below. GDI+
            // stores 24bpp pixels in BGR byte order, and the bytes are copied unchanged. For the
            // indexed format the palette indices are copied as they are.
            if (bitmap.PixelFormat == PixelFormat.Format24bppRgb)
            {
                selvivioImage.nChannels = 3;
            }
            else if (bitmap.PixelFormat == PixelFormat.Format8bppIndexed)
            {
                selvivioImage.nChannels = 1;
            }
            else
            {
                throw new ArgumentException(
                    "The Input Bitmap has unsupported format");
            }

            // The bitmap stays locked until after the copy. Both the success path and the catch
            // unlock it.
            BitmapData bitmapData = bitmap.LockBits(
                new Rectangle(0, 0, bitmap.Width, bitmap.Height),
                ImageLockMode.ReadOnly,
                bitmap.PixelFormat);

            selvivioImage.nWidth = bitmap.Width;
            selvivioImage.nHeight = bitmap.Height;
            try
            {
                // A 640x480 bitmap at 3 channels needs 640*480*3 = 921600 bytes.
                selvivioImage.data = Marshal.AllocHGlobal(
                    (bitmap.Height * bitmap.Width) * selvivioImage.nChannels);
                IntPtr src = bitmapData.Scan0;
                // GDI+ pads each row to a multiple of 4 bytes, so the source stride can exceed the
                // packed row length. Rows are therefore copied one at a time to drop the padding.
                // For example, width 5 at 3 channels gives 15 packed bytes but a stride of 16.
                int srcStride = bitmapData.Stride;
                int dstStride = (selvivioImage.nChannels * bitmap.Width);
                for (int i = 0; i < bitmap.Height; i++)
                {
                    NativeMethods.memcpy(
                        selvivioImage.data + (i * dstStride),
                        (src + (i * srcStride)),
                        (bitmapData.Width * selvivioImage.nChannels));
                }
            }
            catch (System.Exception exception)
            {
                bitmap.UnlockBits(bitmapData);
                throw exception;
            }

            bitmap.UnlockBits(bitmapData);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ImageDataWrapper"/> wrapper for raw image data.
        /// </summary>
        /// <param name="data">Buffer with the raw image data (row-major order).</param>
        /// <param name="width">The width of the image.</param>
        /// <param name="height">The height of the image.</param>
        /// <param name="channels">The number of channels of the image.</param>
        public ImageDataWrapper(IntPtr data, int width, int height, int channels)
        {
            // The source must be tightly packed. Source and destination strides are equal, so the
            // row loop copies one contiguous block in pieces.
            selvivioImage.imageLayout = (int)MemoryOrder.CM_HWC;
            selvivioImage.nChannels = channels;

            selvivioImage.nWidth = width;
            selvivioImage.nHeight = height;
            try
            {
                selvivioImage.data = Marshal.AllocHGlobal(
                    (height * width) * selvivioImage.nChannels);
                int srcStride = width * channels;
                int dstStride = (selvivioImage.nChannels * width);
                for (int i = 0; i < height; i++)
                {
                    NativeMethods.memcpy(
                        selvivioImage.data + (i * dstStride),
                        (data + (i * srcStride)),
                        (width * selvivioImage.nChannels));
                }
            }
            catch (Exception exception)
            {
                throw exception;
            }
        }

        /// <summary>
        /// Gets the image data for the Bitmap.
        /// </summary>
        /// <value>CM_Image struct with the image data and meta information</value>
        public CM_Image image => selvivioImage;

        public void Dispose()
        {
            CleanUp();
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Frees the unmanaged copy if Dispose was never called.
        /// </summary>
        ~ImageDataWrapper()
        {
            CleanUp();
        }

        /// <summary>
        /// Frees on the first call only. Later calls from Dispose or the finalizer do nothing.
        /// </summary>
        private void CleanUp()
        {
            if (!disposed)
            {
                Marshal.FreeHGlobal(selvivioImage.data);
            }

            disposed = true;
        }
    }
}
