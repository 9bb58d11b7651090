/*
 * Holds the pixels of one 8-bit grey or 24-bit RGB image as a packed byte array and converts them
 * to and from System.Drawing bitmaps and a small binary stream format. Both bitmap directions lock
 * the bitmap and move one row at a time through a temporary buffer, and CopyRow handles the
 * channel order of each pixel. On the bitmap side rows are addressed by Stride; in Data they are
 * addressed by width times bytes per pixel.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace Rendario.Imaging
    {
    /// <summary>
    /// Pixels of one image, rows top to bottom with no padding: Gray8 one byte a pixel, Rgb24
    /// three bytes a pixel in the order R, G, B.
    /// </summary>
    [Serializable()]
    public class RawImage : IDisposable
        {
        /// <summary>
        /// ToStream writes these as their integer values (Gray8 0, Rgb24 1), so reordering them
        /// changes how stored streams read back.
        /// </summary>
        public enum Encoding
            {
            Gray8,
            Rgb24
            }

        private int width;
        private int height;
        private Encoding pixelEncoding;
        private byte[] data;

        public int Width
            {
            get { return width; }
            }

        public int Height
            {
            get { return height; }
            }

        public Encoding PixelEncoding
            {
            get { return pixelEncoding; }
            }

        public byte[] Data
            {
            get { return data; }
            }

        /// <summary>
        /// The array is kept as given, not copied. Its length is expected to be width * height *
        /// bytes per pixel.
        /// </summary>
        public RawImage(int width, int height, Encoding pixelEncoding, byte[] data)
            {
            this.width = width;
            this.height = height;
            this.pixelEncoding = pixelEncoding;
            this.data = data;
            }

        /// <summary>
        /// A Format8bppIndexed bitmap becomes Gray8, its palette indices taken as grey levels;
        /// every other bitmap becomes Rgb24.
        /// </summary>
        public RawImage(Bitmap bitmap)
            {
            width = bitmap.Width;
            height = bitmap.Height;
            PixelFormat format;
            // An 8bpp indexed bitmap is read as raw palette indices with its palette ignored. Any
            // other format is converted by LockBits into 24bpp RGB.
            if (bitmap.PixelFormat == PixelFormat.Format8bppIndexed)
                {
                pixelEncoding = Encoding.Gray8;
                format = PixelFormat.Format8bppIndexed;
                }
            else
                {
                pixelEncoding = Encoding.Rgb24;
                format = PixelFormat.Format24bppRgb;
                }
            // For a 5 x 3 colour bitmap, rowBytes is 15 and data holds 45 bytes.
            int rowBytes = width * BytesPerPixel(pixelEncoding);
            data = new byte[rowBytes * height];
            BitmapData locked = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, format);
            try
                {
                byte[] row = new byte[rowBytes];
                for (int y = 0; y < height; y++)
                    {
                    // GDI+ rounds each stride up to a multiple of four bytes, for example 16 for 5
                    // RGB pixels against 15 rowBytes. Rows are therefore located by Stride and
                    // only rowBytes are copied.
                    Marshal.Copy(locked.Scan0 + y * locked.Stride, row, 0, rowBytes);
                    CopyRow(row, 0, data, y * rowBytes);
                    }
                }
            finally
                {
                // The bitmap is unlocked even if a copy throws, so it can still be used
                // afterwards.
                bitmap.UnlockBits(locked);
                }
            }

        private static int BytesPerPixel(Encoding encoding)
            {
            return encoding == Encoding.Gray8 ? 1 : 3;
            }

        /// <summary>
        /// Copies one row, swapping the B, G, R order of a 24bpp bitmap and the R, G, B order of
        /// Rgb24 into each other.
        /// </summary>
        private void CopyRow(byte[] source, int sourceOffset, byte[] target, int targetOffset)
            {
            // Grey rows need no reordering; width bytes are one full row.
            if (pixelEncoding == Encoding.Gray8)
                {
                Buffer.BlockCopy(source, sourceOffset, target, targetOffset, width);
                return;
                }
            // Swapping bytes 0 and 2 of each pixel is its own inverse, so this one loop serves
            // both directions. A bitmap pixel stored as 30, 20, 10 (B, G, R) becomes 10, 20, 30 in
            // Data.
            for (int x = 0; x < width * 3; x += 3)
                {
                target[targetOffset + x] = source[sourceOffset + x + 2];
                target[targetOffset + x + 1] = source[sourceOffset + x + 1];
                target[targetOffset + x + 2] = source[sourceOffset + x];
                }
            }

        /// <summary>
        /// Gray8 gives Format8bppIndexed with a 256-level grey palette, Rgb24 gives
        /// Format24bppRgb.
        /// </summary>
        public Bitmap ToBitmap()
            {
            Bitmap bitmap;
            if (pixelEncoding == Encoding.Gray8)
                {
                bitmap = new Bitmap(width, height, PixelFormat.Format8bppIndexed);
                ColorPalette palette = bitmap.Palette;
                // Entry i is the grey (i, i, i), so a Gray8 value of 238 shows as Color (238, 238,
                // 238), and reading the indices back yields the same bytes.
                for (int i = 0; i < 256; i++)
                    {
                    palette.Entries[i] = Color.FromArgb(i, i, i);
                    }
                bitmap.Palette = palette;
                }
            else
                {
                bitmap = new Bitmap(width, height, PixelFormat.Format24bppRgb);
                }
            int rowBytes = width * BytesPerPixel(pixelEncoding);
            // The lock uses the bitmap's own format, so the bytes go in without conversion.
            BitmapData locked = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, bitmap.PixelFormat);
            try
                {
                byte[] row = new byte[rowBytes];
                for (int y = 0; y < height; y++)
                    {
                    CopyRow(data, y * rowBytes, row, 0);
                    Marshal.Copy(row, 0, locked.Scan0 + y * locked.Stride, rowBytes);
                    }
                }
            finally
                {
                bitmap.UnlockBits(locked);
                }
            return bitmap;
            }

        /// <summary>
        /// Writes width, height and encoding as Int32, then the pixel bytes. The stream stays
        /// open.
        /// </summary>
        public void ToStream(Stream stream)
            {
            // The BinaryWriter is not disposed; disposing it would also close the stream. Integers
            // are written little-endian, so the header is 12 bytes, and a 5 x 3 Rgb24 image takes
            // 57 bytes in all.
            var writer = new BinaryWriter(stream);
            writer.Write(width);
            writer.Write(height);
            writer.Write((int) pixelEncoding);
            writer.Write(data);
            writer.Flush();
            }

        public static RawImage FromStream(Stream stream)
            {
            var reader = new BinaryReader(stream);
            int width = reader.ReadInt32();
            int height = reader.ReadInt32();
            var pixelEncoding = (Encoding) reader.ReadInt32();
            // The pixel count is derived from the header rather than stored. 5 x 3 Rgb24 gives 5 *
            // 3 * 3 = 45 bytes.
            int length = width * height * BytesPerPixel(pixelEncoding);
            return new RawImage(width, height, pixelEncoding, reader.ReadBytes(length));
            }

        public void Dispose()
            {
            // This only drops the reference to the pixel array; Data is null afterwards.
            data = null;
            }
        }
    }
