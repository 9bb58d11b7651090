/*
 * Copies an AdornedImage and an AdornedBitmap through DataContractSerializer and through
 * BinaryFormatter and checks what each copy keeps. Both helpers write to a MemoryStream, rewind it
 * and read one object back. The data-contract copies are expected to keep the pixels, the text and
 * the validity flag but to lose Metadata and Context to null. The binary copies are expected to
 * keep all four.
 */
using System.Drawing;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using Rendario.Common.Metadata;
using Rendario.Imaging;
using Xunit;

namespace Rendario.Imaging.Tests
    {
    public class TransferTests
        {
        private static T DataContractCopy<T>(T value)
            {
            var serializer = new DataContractSerializer(typeof(T));
            var stream = new MemoryStream();
            serializer.WriteObject(stream, value);
            // Reading starts from the current position, so without rewinding the serializer would
            // find nothing to read.
            stream.Position = 0;
            return (T) serializer.ReadObject(stream);
            }

        private static T BinaryCopy<T>(T value)
            {
            var formatter = new BinaryFormatter();
            var stream = new MemoryStream();
            formatter.Serialize(stream, value);
            stream.Position = 0;
            return (T) formatter.Deserialize(stream);
            }

        [Fact]
        public void ImagesTravelThroughDataContractAndBinaryFormatter()
            {
            // IsValidRendarioImage is set here through its setter so the test can check that the
            // flag itself survives each copy.
            var image = new AdornedImage(AdornedImageIOTests.Pixels(), AdornedImageIOTests.Context(),
                AdornedImageIOTests.Metadata(), "Lamp=On") { IsValidRendarioImage = true };
            var bitmap = new Bitmap(5, 3);
            // Only one pixel is set so that the comparison shows whether its colour survived the
            // copy.
            bitmap.SetPixel(1, 2, Color.FromArgb(10, 20, 30));
            var adornedBitmap = new AdornedBitmap(bitmap, AdornedImageIOTests.Metadata(), AdornedImageIOTests.Context(), "Lamp=On")
                { IsValidRendarioImage = true };

            AdornedImage contractImage = DataContractCopy(image);
            Assert.Equal(image.Image.Data, contractImage.Image.Data);
            Assert.Equal("Lamp=On", contractImage.ContextAsString);
            Assert.True(contractImage.IsValidRendarioImage);
            // The data-contract copy is expected to drop the metadata and the context.
            Assert.Null(contractImage.Metadata);
            Assert.Null(contractImage.Context);

            AdornedBitmap contractBitmap = DataContractCopy(adornedBitmap);
            Assert.Equal(Color.FromArgb(10, 20, 30).ToArgb(), contractBitmap.Image.GetPixel(1, 2).ToArgb());
            Assert.Equal("Lamp=On", contractBitmap.ContextAsString);
            Assert.True(contractBitmap.IsValidRendarioImage);
            Assert.Null(contractBitmap.Metadata);
            Assert.Null(contractBitmap.Context);

            AdornedImage binaryImage = BinaryCopy(image);
            Assert.Equal(image.Image.Data, binaryImage.Image.Data);
            // BinaryFormatter copies the whole object graph, which needs every type in it marked
            // Serializable, including the context items and the quantities.
            Assert.Equal("Ada", binaryImage.Context.Items[0].Value);
            Assert.Equal(0.25, ((MetadataQuantified) binaryImage.Metadata).Quantities[1].Value);
            Assert.Equal("Lamp=On", binaryImage.ContextAsString);
            Assert.True(binaryImage.IsValidRendarioImage);

            AdornedBitmap binaryBitmap = BinaryCopy(adornedBitmap);
            Assert.Equal(Color.FromArgb(10, 20, 30).ToArgb(), binaryBitmap.Image.GetPixel(1, 2).ToArgb());
            Assert.Equal("Ada", binaryBitmap.Context.Items[0].Value);
            Assert.Equal(0.25, ((MetadataQuantified) binaryBitmap.Metadata).Quantities[1].Value);
            Assert.Equal("Lamp=On", binaryBitmap.ContextAsString);
            Assert.True(binaryBitmap.IsValidRendarioImage);
            }
        }
    }
