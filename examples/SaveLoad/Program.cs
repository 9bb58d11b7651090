/*
 * Takes one picture path from the command line and wraps its pixels with a two-item context, width
 * and height quantities in pixels, and a text naming the source file. It writes the result both as
 * a TIFF and as an OPC package next to the input, then loads each file back and prints what the
 * loader returned. If the argument count is wrong or the Bitmap constructor throws
 * ArgumentException, it prints a usage line and returns 1 before writing anything. Otherwise it
 * returns 0.
 */
using System;
using System.Drawing;
using System.IO;
using Rendario.Common.Metadata;
using Rendario.Imaging;
using Rendario.Imaging.IO;

namespace Rendario.Examples.SaveLoad
    {
    /// <summary>
    /// Saves a picture as a Rendario TIFF and as an OPC package beside it, loads both back and
    /// prints what came back.
    /// </summary>
    public static class Program
        {
        public static int Main(string[] args)
            {
            // This stays null unless there is exactly one argument and the Bitmap constructor
            // succeeds, so the single null check below covers both failures.
            Bitmap picture = null;
            try
                {
                if (args.Length == 1)
                    {
                    picture = new Bitmap(args[0]);
                    }
                }
            catch (ArgumentException)
                {
                }
            if (picture == null)
                {
                Console.Error.WriteLine("usage: mono SaveLoad.exe PICTURE (a PNG or BMP file)");
                return 1;
                }

            var context = new MementoItemCollection();
            context.Add(new MementoItem { Key = "Operator", Value = "example" });
            context.Add(new MementoItem { Key = "Magnification", Value = "400" });
            var metadata = new MetadataQuantified();
            metadata.Quantities.Add(new Quantity { Name = "Width", Value = picture.Width, Unit = "px" });
            metadata.Quantities.Add(new Quantity { Name = "Height", Value = picture.Height, Unit = "px" });
            // The last argument is the text that loading gives back as ContextAsString. For
            // "/tmp/cat.png" it is "Source=cat.png".
            var image = new AdornedImage(new RawImage(picture), new Memento(context), metadata,
                "Source=" + Path.GetFileName(args[0]));

            // Passing null to ChangeExtension drops the extension, so "/tmp/cat.png" becomes
            // "/tmp/cat" and the outputs are "/tmp/cat.tif" and "/tmp/cat.pkg".
            string name = Path.ChangeExtension(args[0], null);
            AdornedImageIO.Save(name + ".tif", image);
            AdornedImageIO.SaveOpc(name + ".pkg", image);
            Print(name + ".tif", AdornedImageIO.Load(name + ".tif"));
            Print(name + ".pkg", AdornedImageIO.LoadOpc(name + ".pkg"));
            return 0;
            }

        private static void Print(string fileName, AdornedImage image)
            {
            Console.WriteLine(fileName + ":");
            Console.WriteLine("  pixels: {0} x {1} {2}", image.Image.Width, image.Image.Height, image.Image.PixelEncoding);
            // A loaded image can come back without a context, so the items are listed only when
            // one exists.
            if (image.Context != null)
                {
                foreach (MementoItem item in image.Context.Items)
                    {
                    Console.WriteLine("  context: {0} = {1}", item.Key, item.Value);
                    }
                }
            // The as-cast yields null both when the metadata is missing and when it is of another
            // type, and both cases print "none".
            var metadata = image.Metadata as MetadataQuantified;
            if (metadata == null)
                {
                Console.WriteLine("  metadata: none");
                }
            else
                {
                foreach (Quantity quantity in metadata.Quantities)
                    {
                    Console.WriteLine("  metadata: {0} = {1} {2}", quantity.Name, quantity.Value, quantity.Unit);
                    }
                }
            Console.WriteLine("  text: " + image.ContextAsString);
            Console.WriteLine("  IsValidRendarioImage: " + image.IsValidRendarioImage);
            }
        }
    }
