/*
 * xUnit tests for AdornedImageIO that save sample images to fresh temporary files and check what
 * loading returns, for both TIFF and OPC packages. Shared builders give a 5 x 3 Rgb24 image, a
 * two-item context and two quantities, and the other test classes reuse them. Some tests write
 * TIFFs directly with TiffFileWriter to reach the loader's branches on the private tags: an empty
 * Xml tag, unreadable Xml with the context in Xl, no tags at all, and a file that does not exist.
 */
using System;
using System.Drawing;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using Rendario.Common.Metadata;
using Rendario.Imaging;
using Rendario.Imaging.IO;
using Xunit;

namespace Rendario.Imaging.Tests
    {
    public class AdornedImageIOTests
        {
        internal static RawImage Pixels()
            {
            // 45 bytes = 5 * 3 pixels * 3 channels. The values 0, 5, ..., 220 are all distinct and
            // fit in a byte, so any misplaced byte changes the comparison.
            return new RawImage(5, 3, RawImage.Encoding.Rgb24, Enumerable.Range(0, 45).Select(i => (byte) (i * 5)).ToArray());
            }

        internal static Memento Context()
            {
            var items = new MementoItemCollection();
            items.Add(new MementoItem { Key = "Operator", Value = "Ada" });
            // "400.5" parses as an invariant-culture number and the other value does not.
            // Memento.ConvertToMetadata therefore keeps only this item, which the assertion below
            // relies on.
            items.Add(new MementoItem { Key = "Magnification", Value = "400.5" });
            return new Memento(items);
            }

        internal static MetadataQuantified Metadata()
            {
            var metadata = new MetadataQuantified();
            metadata.Quantities.Add(new Quantity { Name = "Width", Value = 5, Unit = "px" });
            metadata.Quantities.Add(new Quantity { Name = "Exposure", Value = 0.25, Unit = "s" });
            return metadata;
            }

        internal static string TempFile(string extension)
            {
            // A new Guid for each call keeps the tests from sharing files.
            return Path.Combine(Path.GetTempPath(), Guid.NewGuid() + extension);
            }

        [Fact]
        public void TiffRoundTripKeepsPixelsMetadataContextAndText()
            {
            string path = TempFile(".tif");
            AdornedImageIO.Save(path, new AdornedImage(Pixels(), Context(), Metadata(), "Lamp=On"));

            AdornedImage loaded = AdornedImageIO.Load(path);

            Assert.Equal(Pixels().Data, loaded.Image.Data);
            Assert.Equal(RawImage.Encoding.Rgb24, loaded.Image.PixelEncoding);
            // The quantities must come back in the order they were added, each with its name,
            // value and unit.
            Assert.Equal(new[] { "Width 5 px", "Exposure 0.25 s" },
                ((MetadataQuantified) loaded.Metadata).Quantities.Select(q => q.Name + " " + q.Value + " " + q.Unit));
            Assert.Equal(new[] { "Operator=Ada", "Magnification=400.5" }, loaded.Context.Items.Select(i => i.Key + "=" + i.Value));
            Assert.Equal("Lamp=On", loaded.ContextAsString);
            Assert.True(loaded.IsValidRendarioImage);
            }

        [Fact]
        public void TiffLoadBranchesOnThePrivateTags()
            {
            // An empty Xml tag: no metadata, and the context in the Xl tag is skipped.
            string empty = TempFile(".tif");
            AdornedImageIO.Save(empty, new AdornedImage(Pixels(), Context()));
            AdornedImage loaded = AdornedImageIO.Load(empty);
            Assert.Null(loaded.Metadata);
            Assert.Null(loaded.Context);
            Assert.Equal("", loaded.ContextAsString);
            // This is still true because the tags exist: IsValidRendarioImage checks only
            // presence, and empty tags read as "".
            Assert.True(loaded.IsValidRendarioImage);

            // An unreadable Xml tag: the context comes from the Xl tag, the metadata from it.
            string broken = TempFile(".tif");
            using (var writer = new TiffFileWriter(broken))
                {
                writer.RendarioXmlPrivateData = "not xml";
                // The Xl tag holds the Base64 of the context serialised by XmlSerializer, the form
                // the loader is expected to decode here.
                writer.RendarioXlPrivateData = Convert.ToBase64String(File.ReadAllBytes(ContextXml()));
                writer.Write(Pixels());
                writer.Close();
                }
            loaded = AdornedImageIO.Load(broken);
            Assert.Equal(2, loaded.Context.Items.Count);
            // The metadata is rebuilt from the context. Only "400.5" parses as a number, so a
            // single quantity remains and its unit is null.
            Assert.Equal(new[] { "Magnification 400.5" },
                ((MetadataQuantified) loaded.Metadata).Quantities.Select(q => q.Name + " " + q.Value));

            // No private tags at all.
            string plain = TempFile(".tif");
            using (var writer = new TiffFileWriter(plain))
                {
                // Dispose alone closes the writer, without an explicit Close.
                writer.Write(Pixels());
                }
            loaded = AdornedImageIO.Load(plain);
            Assert.Equal(Pixels().Data, loaded.Image.Data);
            Assert.Null(loaded.Metadata);
            Assert.Equal("", loaded.ContextAsString);
            Assert.False(loaded.IsValidRendarioImage);

            // TempFile returns a name that was never written, so loading has no file to open.
            Assert.ThrowsAny<Exception>(() => AdornedImageIO.Load(TempFile(".tif")));
            }

        private static string ContextXml()
            {
            string path = TempFile(".xml");
            using (var stream = File.Create(path))
                {
                // The collection is serialised on its own, so its XML root is the collection type.
                new System.Xml.Serialization.XmlSerializer(typeof(MementoItemCollection)).Serialize(stream, Context().Items);
                }
            return path;
            }

        [Fact]
        public void BitmapSaveKeepsColourAndGreyPixels()
            {
            // A new Bitmap is 32bpp ARGB, so RawImage converts it to Rgb24, and the untouched
            // pixels read as 0, 0, 0.
            var colour = new Bitmap(5, 3);
            colour.SetPixel(4, 2, Color.FromArgb(10, 20, 30));
            string path = TempFile(".tif");
            AdornedImageIO.Save(path, new AdornedBitmap(colour, Metadata()));
            RawImage loaded = AdornedImageIO.Load(path).Image;
            Assert.Equal(RawImage.Encoding.Rgb24, loaded.PixelEncoding);
            // Pixel (4, 2) is the last one: (2 * 5 + 4) * 3 = 42, so the bytes from 42 on are its
            // R, G, B.
            Assert.Equal(new byte[] { 10, 20, 30 }, loaded.Data.Skip(42).ToArray());

            // The values are i * 17 for 0 to 14. Pixel (4, 2) is index 14, giving 238.
            var grey = new RawImage(5, 3, RawImage.Encoding.Gray8, Enumerable.Range(0, 15).Select(i => (byte) (i * 17)).ToArray());
            Bitmap greyBitmap = grey.ToBitmap();
            Assert.Equal(Color.FromArgb(238, 238, 238).ToArgb(), greyBitmap.GetPixel(4, 2).ToArgb());
            // ToBitmap made an 8bpp indexed bitmap, so saving reads its indices as Gray8 and the
            // original bytes must return.
            AdornedImageIO.Save(path, new AdornedBitmap(greyBitmap, Metadata()));
            loaded = AdornedImageIO.Load(path).Image;
            Assert.Equal(RawImage.Encoding.Gray8, loaded.PixelEncoding);
            Assert.Equal(grey.Data, loaded.Data);
            }

        [Fact]
        public void OpcRoundTripKeepsPixelsContextAndText()
            {
            string path = TempFile(".pkg");
            AdornedImageIO.SaveOpc(path, new AdornedImage(Pixels(), Context(), Metadata(), "Lamp=On"));

            AdornedImage loaded = AdornedImageIO.LoadOpc(path);

            Assert.Equal(Pixels().Data, loaded.Image.Data);
            Assert.Equal(new[] { "Operator=Ada", "Magnification=400.5" }, loaded.Context.Items.Select(i => i.Key + "=" + i.Value));
            Assert.Equal("Lamp=On", loaded.ContextAsString);
            // The package test expects no metadata back, while the context and the text survive.
            Assert.Null(loaded.Metadata);

            // The text travels without a context too.
            AdornedImageIO.SaveOpc(path, new AdornedImage(Pixels(), null, "Lamp=Off"));
            loaded = AdornedImageIO.LoadOpc(path);
            Assert.Null(loaded.Context);
            Assert.Equal("Lamp=Off", loaded.ContextAsString);
            }

        [Fact]
        public void OpcLoadWithoutImageThrows()
            {
            string path = TempFile(".pkg");
            // The package is created with no parts at all.
            using (Package.Open(path, FileMode.Create))
                {
                }
            Assert.ThrowsAny<Exception>(() => AdornedImageIO.LoadOpc(path));
            }
        }
    }
