/*
 * Reads and writes single-page TIFF files through LibTiff.NET, with three custom ASCII tags for
 * Rendario text. RendarioTiffTags installs a tag extender, and both the writer and the reader call
 * Register before Tiff.Open so that LibTiff knows the tags when it handles the file. The writer
 * holds the strings for the tags; Write then sets the baseline fields, the tags and the pixel rows
 * of a RawImage, and Close or Dispose finishes the file. The reader returns each tag as a string
 * or null and decodes 8-bit grey or RGB pixels into a RawImage.
 */
using System;
using System.IO;
using BitMiracle.LibTiff.Classic;

namespace Rendario.Imaging.IO
    {
    /// <summary>
    /// The private ASCII tags of a Rendario TIFF, made known to LibTiff.NET once through a tag
    /// extender.
    /// </summary>
    internal static class RendarioTiffTags
        {
        /// <summary>
        /// The reader finds these tags only by these numbers, so a file whose tags carry other
        /// numbers reads as a plain TIFF.
        /// </summary>
        public const TiffTag Xl = (TiffTag) 34680;
        public const TiffTag Xt = (TiffTag) 34682;
        public const TiffTag Xml = (TiffTag) 34683;

        /// <summary>
        /// Holds the extender that was installed before this one. Extend calls it after adding its
        /// own tags so that the earlier chain keeps running.
        /// </summary>
        private static Tiff.TiffExtendProc parentExtender;

        /// <summary>
        /// A class with an explicit static constructor runs it once, before any of its static
        /// members is first used. That is why calling the empty Register is enough to install
        /// Extend.
        /// </summary>
        static RendarioTiffTags()
            {
            parentExtender = Tiff.SetTagExtender(Extend);
            }

        /// <summary>
        /// Call before opening a file; the static constructor sets the extender once.
        /// </summary>
        public static void Register()
            {
            }

        private static void Extend(Tiff tif)
            {
            // Each tag is declared as ASCII with variable read and write counts (-1), custom,
            // changeable and without a passed count, so SetField takes one string and GetField
            // returns it. The 3 is the number of entries.
            tif.MergeFieldInfo(new TiffFieldInfo[]
                {
                new TiffFieldInfo(Xl, -1, -1, TiffType.ASCII, FieldBit.Custom, true, false, "Xl"),
                new TiffFieldInfo(Xt, -1, -1, TiffType.ASCII, FieldBit.Custom, true, false, "Xt"),
                new TiffFieldInfo(Xml, -1, -1, TiffType.ASCII, FieldBit.Custom, true, false, "Xml")
                }, 3);
            if (parentExtender != null)
                {
                parentExtender(tif);
                }
            }
        }

    /// <summary>
    /// Writes one uncompressed page with 8 bits a sample and the private tags whose properties
    /// are not null.
    /// </summary>
    public class TiffFileWriter : IDisposable
        {
        /// <summary>
        /// This is set to null by Close, which marks the file as finished.
        /// </summary>
        private Tiff tif;
        /// <summary>
        /// When this is null, the matching tag is left out of the file. An empty string still
        /// writes the tag.
        /// </summary>
        private string rendarioXlPrivateData;
        private string rendarioXtPrivateData;
        private string rendarioXmlPrivateData;

        public string RendarioXlPrivateData
            {
            get { return rendarioXlPrivateData; }
            set { rendarioXlPrivateData = value; }
            }

        public string RendarioXtPrivateData
            {
            get { return rendarioXtPrivateData; }
            set { rendarioXtPrivateData = value; }
            }

        public string RendarioXmlPrivateData
            {
            get { return rendarioXmlPrivateData; }
            set { rendarioXmlPrivateData = value; }
            }

        public TiffFileWriter(string fileName)
            {
            RendarioTiffTags.Register();
            // Tiff.Open reports failure by returning null, which is turned into an IOException
            // here.
            tif = Tiff.Open(fileName, "w");
            if (tif == null)
                {
                throw new IOException("Cannot create the TIFF file " + fileName);
                }
            }

        public void Write(RawImage image)
            {
            // Any encoding other than Gray8 is written as three interleaved RGB samples.
            bool gray = image.PixelEncoding == RawImage.Encoding.Gray8;
            int samples = gray ? 1 : 3;
            tif.SetField(TiffTag.IMAGEWIDTH, image.Width);
            tif.SetField(TiffTag.IMAGELENGTH, image.Height);
            tif.SetField(TiffTag.BITSPERSAMPLE, 8);
            tif.SetField(TiffTag.SAMPLESPERPIXEL, samples);
            tif.SetField(TiffTag.PHOTOMETRIC, gray ? Photometric.MINISBLACK : Photometric.RGB);
            tif.SetField(TiffTag.PLANARCONFIG, PlanarConfig.CONTIG);
            tif.SetField(TiffTag.COMPRESSION, Compression.NONE);
            // One strip holds every row of the image.
            tif.SetField(TiffTag.ROWSPERSTRIP, image.Height);
            WriteTag(RendarioTiffTags.Xl, rendarioXlPrivateData);
            WriteTag(RendarioTiffTags.Xt, rendarioXtPrivateData);
            WriteTag(RendarioTiffTags.Xml, rendarioXmlPrivateData);
            // Data has no row padding, so row y starts at y * rowBytes. A 5-pixel Rgb24 row is 15
            // bytes, and row 2 starts at byte 30.
            int rowBytes = image.Width * samples;
            byte[] row = new byte[rowBytes];
            for (int y = 0; y < image.Height; y++)
                {
                Buffer.BlockCopy(image.Data, y * rowBytes, row, 0, rowBytes);
                tif.WriteScanline(row, y);
                }
            }

        private void WriteTag(TiffTag tag, string value)
            {
            // Only null skips the tag, which lets the loader tell a missing tag from an empty one.
            if (value != null)
                {
                tif.SetField(tag, value);
                }
            }

        public void Close()
            {
            // A second call finds tif null and does nothing, so Dispose after an explicit Close
            // has no effect.
            if (tif != null)
                {
                tif.Close();
                tif = null;
                }
            }

        public void Dispose()
            {
            Close();
            }
        }

    /// <summary>
    /// Reads the first page of a TIFF and its private tags.
    /// </summary>
    public class TiffFileReader : IDisposable
        {
        private Tiff tif;

        public TiffFileReader(string fileName)
            {
            RendarioTiffTags.Register();
            tif = Tiff.Open(fileName, "r");
            if (tif == null)
                {
                throw new IOException("Cannot open the TIFF file " + fileName);
                }
            }

        /// <summary>
        /// Null when the tag is missing, "" when it is empty.
        /// </summary>
        public string RendarioXlPrivateData
            {
            get { return ReadTag(RendarioTiffTags.Xl); }
            }

        public string RendarioXtPrivateData
            {
            get { return ReadTag(RendarioTiffTags.Xt); }
            }

        public string RendarioXmlPrivateData
            {
            get { return ReadTag(RendarioTiffTags.Xml); }
            }

        /// <summary>
        /// Only the presence of a tag counts: an empty tag reads as "" and still makes this true,
        /// while a TIFF with none of the three gives false.
        /// </summary>
        public bool IsValidRendarioImage
            {
            get
                {
                return RendarioXlPrivateData != null || RendarioXtPrivateData != null
                    || RendarioXmlPrivateData != null;
                }
            }

        private string ReadTag(TiffTag tag)
            {
            FieldValue[] value = tif.GetField(tag);
            // GetField gives null for an absent tag. Trailing NUL characters are cut from the
            // ASCII value, so "Lamp=On\0" reads as "Lamp=On".
            return value == null ? null : value[0].ToString().TrimEnd('\0');
            }

        /// <summary>
        /// Reads the first page as 8-bit grey or 8-bit RGB; other layouts are not supported.
        /// </summary>
        public RawImage Read()
            {
            int width = tif.GetField(TiffTag.IMAGEWIDTH)[0].ToInt();
            int height = tif.GetField(TiffTag.IMAGELENGTH)[0].ToInt();
            // GetFieldDefaulted fills in the TIFF default when a field is absent. PHOTOMETRIC is
            // read with GetField and checked for null in each branch below.
            int bits = tif.GetFieldDefaulted(TiffTag.BITSPERSAMPLE)[0].ToInt();
            int samples = tif.GetFieldDefaulted(TiffTag.SAMPLESPERPIXEL)[0].ToInt();
            FieldValue[] photometric = tif.GetField(TiffTag.PHOTOMETRIC);
            var planar = (PlanarConfig) tif.GetFieldDefaulted(TiffTag.PLANARCONFIG)[0].ToInt();
            RawImage.Encoding encoding;
            // The grey case does not look at the planar configuration, since one sample a pixel is
            // laid out the same either way.
            if (bits == 8 && samples == 1 && photometric != null
                && (Photometric) photometric[0].ToInt() == Photometric.MINISBLACK)
                {
                encoding = RawImage.Encoding.Gray8;
                }
            else if (bits == 8 && samples == 3 && planar == PlanarConfig.CONTIG && photometric != null
                && (Photometric) photometric[0].ToInt() == Photometric.RGB)
                {
                encoding = RawImage.Encoding.Rgb24;
                }
            else
                {
                throw new NotSupportedException("Only 8-bit grey and 8-bit RGB TIFF images are supported.");
                }
            // The scanline buffer is sized by LibTiff, but only the first rowBytes of each row go
            // into the packed output. For 5 RGB pixels that is 15 bytes a row and 45 in all for 3
            // rows.
            int rowBytes = width * samples;
            byte[] data = new byte[rowBytes * height];
            byte[] row = new byte[tif.ScanlineSize()];
            for (int y = 0; y < height; y++)
                {
                // A false result from ReadScanline stops the read with the failing row number.
                if (!tif.ReadScanline(row, y))
                    {
                    throw new IOException("Cannot read row " + y + " of the TIFF image.");
                    }
                Buffer.BlockCopy(row, 0, data, y * rowBytes, rowBytes);
                }
            return new RawImage(width, height, encoding, data);
            }

        public void Dispose()
            {
            if (tif != null)
                {
                tif.Close();
                tif = null;
                }
            }
        }
    }
