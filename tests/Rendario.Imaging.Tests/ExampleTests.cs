/*
 * Runs the SaveLoad example on a blank 4 x 2 PNG in the temp folder and expects exit code 0 with
 * both output files beside it. It then expects exit code 1 when there are no arguments.
 */
using System.Drawing;
using System.IO;
using Rendario.Examples.SaveLoad;
using Xunit;

namespace Rendario.Imaging.Tests
    {
    public class ExampleTests
        {
        [Fact]
        public void ExampleSavesAndLoadsAPicture()
            {
            string path = AdornedImageIOTests.TempFile(".png");
            new Bitmap(4, 2).Save(path, System.Drawing.Imaging.ImageFormat.Png);

            Assert.Equal(0, Program.Main(new[] { path }));
            Assert.True(File.Exists(Path.ChangeExtension(path, ".tif")));
            Assert.True(File.Exists(Path.ChangeExtension(path, ".pkg")));
            Assert.Equal(1, Program.Main(new string[0]));
            }
        }
    }
