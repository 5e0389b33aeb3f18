namespace Selvivio.Tests
{
    using System;
    using System.Drawing;
    using System.Drawing.Imaging;
    using System.Runtime.InteropServices;
    using Xunit;

    /// <summary>
    /// Tests of <see cref="ImageDataWrapper"/>, the copy of an image that both APIs hand to the native code.
    /// </summary>
    public class ImageDataWrapperTests
    {
        /// <summary>
        /// A 24bpp bitmap whose rows GDI+ pads comes out tightly packed, HWC, in the bitmap's BGR order.
        /// </summary>
        [Fact]
        public void PaddedBitmapRowsArePackedInBgrOrder()
        {
            using (Bitmap bitmap = new Bitmap(5, 3, PixelFormat.Format24bppRgb))
            {
                for (int y = 0; y < 3; y++)
                {
                    for (int x = 0; x < 5; x++)
                    {
                        bitmap.SetPixel(x, y, Color.FromArgb(10 * x + y, 100 + x, 200 + y));
                    }
                }

                using (ImageDataWrapper wrapper = new ImageDataWrapper(bitmap))
                {
                    CM_Image image = wrapper.image;
                    Assert.Equal((5, 3, 3), (image.nWidth, image.nHeight, image.nChannels));
                    byte[] data = new byte[5 * 3 * 3];
                    Marshal.Copy(image.data, data, 0, data.Length);
                    for (int y = 0; y < 3; y++)
                    {
                        for (int x = 0; x < 5; x++)
                        {
                            int offset = ((y * 5) + x) * 3;
                            Assert.Equal(new byte[] { (byte)(200 + y), (byte)(100 + x), (byte)((10 * x) + y) }, new[] { data[offset], data[offset + 1], data[offset + 2] });
                        }
                    }
                }
            }
        }

        /// <summary>
        /// An 8bpp indexed bitmap has one channel; a 32bpp ARGB bitmap is refused.
        /// </summary>
        [Fact]
        public void ChannelsFollowThePixelFormat()
        {
            using (Bitmap indexed = new Bitmap(3, 2, PixelFormat.Format8bppIndexed))
            using (ImageDataWrapper wrapper = new ImageDataWrapper(indexed))
            {
                Assert.Equal(1, wrapper.image.nChannels);
            }

            using (Bitmap argb = new Bitmap(3, 2, PixelFormat.Format32bppArgb))
            {
                Assert.Throws<ArgumentException>(() => new ImageDataWrapper(argb));
            }
        }

        /// <summary>
        /// The raw-buffer constructor copies width * height * channels bytes.
        /// </summary>
        [Fact]
        public void RawBufferIsCopied()
        {
            byte[] source = new byte[4 * 2 * 3];
            for (int i = 0; i < source.Length; i++)
            {
                source[i] = (byte)(i + 1);
            }

            GCHandle pinned = GCHandle.Alloc(source, GCHandleType.Pinned);
            try
            {
                using (ImageDataWrapper wrapper = new ImageDataWrapper(pinned.AddrOfPinnedObject(), 4, 2, 3))
                {
                    byte[] copy = new byte[source.Length];
                    Marshal.Copy(wrapper.image.data, copy, 0, copy.Length);
                    Assert.NotEqual(pinned.AddrOfPinnedObject(), wrapper.image.data);
                    Assert.Equal(source, copy);
                }
            }
            finally
            {
                pinned.Free();
            }
        }
    }
}
