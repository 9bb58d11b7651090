/*
 * Saves and loads adorned images in two formats. The first is a TIFF whose private tags hold the
 * metadata, the context and the INI text. The second is an OPC package with separate parts for the
 * version, the raw pixels and the context. Save and Load pair up by tag: Xml holds serialized
 * metadata, Xl holds base64 XML of the Memento items and Xt holds the INI text. SaveOpc and
 * LoadOpc pair up by part name. ImageVersion is the record written to Version.xml, and
 * ThumbnailSettings is a width and height pair that defaults to 96 by 96.
 */
using System.Drawing;
using System.Windows;
using Rendario.Common.Imaging.Interfaces;
using Rendario.Common.Metadata;
using System;
using System.IO;
using System.IO.Packaging;
using Rendario.Common.Metadata.Interfaces.Quantified;

namespace Rendario.Imaging.IO
    {
    /// <summary>
    /// SaveOpc XML-serializes this into Version.xml. XmlSerializer needs the public get/set pairs
    /// and the implicit parameterless constructor.
    /// </summary>
    public class ImageVersion
        {
        private int major;
        private int minor;

        public int Major
            {
            get { return major; }
            set { major = value; }
            }
        public int Minor
            {
            get { return minor; }
            set { minor = value; }
            }
        }

    public class ThumbnailSettings
        {
        public int Width {
            get { return width; }
            set { width = value; }
            }

        public int Height
            {
            get { return height; }
            set { height = value; }
            }

        /// <summary>
        /// Both default to 96, and the parameterless constructor keeps those values.
        /// </summary>
        private int width = 96;
        private int height = 96;

        public ThumbnailSettings(int width, int height)
            {
            this.width = width;
            this.height = height;
            }
        public ThumbnailSettings() { }
        }

    public static class AdornedImageIO
        {
        /// <summary>
        /// Every Save call in the process shares this lock, so only one TIFF write runs at a time.
        /// Load does not take it.
        /// </summary>
        private static System.Object mImageSaveLock = new Object();

        public static void Save(string packageFileName, AdornedImage image)
            {
            // The cast selects the interface overload. Without it, overload resolution would pick
            // this AdornedImage overload again and recurse endlessly.
            Save(packageFileName, (IMicroscopeImageQuantified) image);
            }

        public static void Save(string packageFileName, IMicroscopeImageQuantified image)
            {
            lock (mImageSaveLock)
                {
                using (
                    var tiffWrite = new TiffFileWriter(packageFileName)
                    )
                    {
                    // Only IMetadataImage implementations such as AdornedImage and AdornedBitmap
                    // can supply a Memento. For other images, or when Context is null, nothing is
                    // assigned to the Xl tag.
                    var metadataImage = image as IMetadataImage;
                    if (metadataImage != null && metadataImage.Context != null)
                        {
                        // The serializer is built from the runtime type of Items, but Load
                        // deserializes as MementoItemCollection, so these types must match for the
                        // context to come back.
                        var memSerialize = new System.Xml.Serialization.XmlSerializer(metadataImage.Context.Items.GetType());
                        var memStream = new MemoryStream();
                        var xmlSink = new System.Xml.XmlTextWriter(memStream, System.Text.Encoding.UTF8);
                        memSerialize.Serialize(xmlSink, 
                            metadataImage.Context.Items
                            );
                        // Base64 turns the UTF-8 XML bytes into plain text that fits in the
                        // private tag.
                        tiffWrite.RendarioXlPrivateData = System.Convert.ToBase64String(memStream.ToArray());
                        }

                    // An empty string replaces a null, so this tag is always assigned. Load treats
                    // an empty Xml tag as no metadata, and then reads no context either.
                    tiffWrite.RendarioXmlPrivateData = image.Metadata == null ? string.Empty : image.Metadata.Serialize();

                    // For AdornedImage and AdornedBitmap this is the ContextAsString text, because
                    // the two properties share a field.
                    tiffWrite.RendarioXtPrivateData = image.MetadataAsINI == null ? string.Empty : image.MetadataAsINI;

                    tiffWrite.Write(image.Image);
                    tiffWrite.Close();
                    }
                }
            }

        /// <summary>
        /// Decodes the tags and pixels into a new AdornedImage. Errors while decoding metadata or
        /// context are swallowed and leave those fields null, but errors opening the file or
        /// reading pixels reach the caller.
        /// </summary>
        public static AdornedImage Load(string packageFileName)
            {
            AdornedImage image = null;

            using (
                var tiffLoad = new TiffFileReader(packageFileName)
                )
                {
                Rendario.Imaging.Memento context = null;
                IMetadataQuantified meta = null;
                try
                    {
                    // The Xl context is read only inside this branch, so a file with an empty Xml
                    // tag loads with neither metadata nor context.
                    if (tiffLoad.RendarioXmlPrivateData != string.Empty)
                        {
                        try
                            {
                            meta = MetadataQuantified.Deserialize(tiffLoad.RendarioXmlPrivateData);

                            // A bad or missing context does not discard metadata that already
                            // deserialized, because the empty catch leaves meta as set.
                            try
                            {
                                if (!string.IsNullOrEmpty(tiffLoad.RendarioXlPrivateData))
                                {
                                    var memSerialize = new System.Xml.Serialization.XmlSerializer(typeof(MementoItemCollection));
                                    var memStream = new MemoryStream(Convert.FromBase64String(tiffLoad.RendarioXlPrivateData));
                                    var items = (MementoItemCollection)memSerialize.Deserialize(memStream);
                                    context = new Memento(items);
                                }
                            }
                            catch
                            {
                            }
                        }
                        catch
                            {
                            // Runs when the Xml tag cannot be read as MetadataQuantified. The
                            // context is decoded from the Xl tag instead, and metadata is derived
                            // from it with Memento.ConvertToMetadata. If this also throws, the
                            // outer catch keeps whatever context and meta were assigned.
                            var memSerialize = new System.Xml.Serialization.XmlSerializer(typeof(MementoItemCollection));
                            var memStream = new MemoryStream(Convert.FromBase64String(tiffLoad.RendarioXlPrivateData));
                            var items=(MementoItemCollection) memSerialize.Deserialize(memStream);
                            context = new Memento(items);
                            meta=Memento.ConvertToMetadata(context);
                            }
                        }

                    }
                catch { }
                // Reading pixels sits outside the try blocks, so an unreadable image throws to the
                // caller. The context string is null here and is filled in just below.
                image = new AdornedImage(tiffLoad.Read(), context, meta, null);
                
                try
                    {
                    // A null Xt value becomes an empty string, so a tag without text loads as ""
                    // rather than null.
                    image.ContextAsString = tiffLoad.RendarioXtPrivateData ?? string.Empty;
                    }
                catch { }

                image.IsValidRendarioImage = tiffLoad.IsValidRendarioImage;
                }
            return image;
            }


        /// <summary>
        /// Looks up the IsValidRendarioImage getter by reflection on TiffFileReader in the
        /// Rendario.Imaging.RawImage assembly and invokes it on the given reader. Returns false
        /// when the getter is not found; Assembly.Load throws if the assembly cannot be located.
        /// </summary>
        private static bool IsValidRendarioImage(TiffFileReader tiffFileReader)
            {
            System.Reflection.Assembly rendarioRawAssembly
                = System.Reflection.Assembly.Load("Rendario.Imaging.RawImage");
            Type tiffReaderType
                = rendarioRawAssembly.GetType("Rendario.Imaging.IO.TiffFileReader");
            System.Reflection.MethodInfo prop =
                tiffReaderType.GetMethod("get_IsValidRendarioImage");
            if (prop != null)
                {
                bool results = (bool) prop.Invoke(tiffFileReader, null);
                return results;
                }
            return false;
            }


        public static void SaveOpc(string packageFileName, AdornedImage image)
            {
            // Passes no thumbnail settings.
            SaveOpc(packageFileName, image, null);
            }

        /// <summary>
        /// FileMode.Create replaces any existing file. Parts written are Version.xml (1.0) and
        /// Image.bin, plus Context/Context.xml only when Context is set and Context/Context.txt only
        /// when ContextAsString is set. Metadata is not stored, so LoadOpc returns it as null.
        /// </summary>
        public static void SaveOpc(string packageFileName, AdornedImage image, ThumbnailSettings thumbSettings)
            {

            // Disposing the package at the end of the using block saves the created parts to the
            // file.
            using (var opcWrite = System.IO.Packaging.Package.Open(packageFileName, FileMode.Create))
                {
                // SAVE VERSION.XML
                Uri versionUri = PackUriHelper.CreatePartUri(new System.Uri("Version.xml", UriKind.Relative));

                System.IO.Packaging.PackagePart part =
                    opcWrite.CreatePart(versionUri,
                    System.Net.Mime.MediaTypeNames.Text.Xml,
                    CompressionOption.NotCompressed);
                // Every package is written as version 1.0.
                ImageVersion version = new ImageVersion();
                version.Major = 1;
                version.Minor = 0;

                System.Xml.Serialization.XmlSerializer serial = new System.Xml.Serialization.XmlSerializer(version.GetType());
                serial.Serialize(part.GetStream(), version);

                // SAVE IMAGE.BIN
                Uri imageUri = PackUriHelper.CreatePartUri(new System.Uri("Image.bin", UriKind.Relative));
                PackagePart rawPart = opcWrite.CreatePart(imageUri, System.Net.Mime.MediaTypeNames.Application.Octet, CompressionOption.NotCompressed);
                System.IO.Stream rawPartStream= rawPart.GetStream();

                // Image.bin holds the RawImage in the stream form that RawImage.FromStream reads
                // back in LoadOpc.
                image.Image.ToStream(rawPartStream);

                if (image.Context != null)
                    {
                    // SAVE CONTEXT XML
                    Uri contextXmlUri = PackUriHelper.CreatePartUri(new System.Uri("Context/Context.xml", UriKind.Relative));
                    System.IO.Packaging.PackagePart contextPart = opcWrite.CreatePart(contextXmlUri,
                        System.Net.Mime.MediaTypeNames.Text.Xml,
                        CompressionOption.NotCompressed);
                    // As in Save, the runtime type of Items is serialized, and LoadOpc reads the
                    // part back as MementoItemCollection.
                    System.Xml.Serialization.XmlSerializer contextSerial =
                        new System.Xml.Serialization.XmlSerializer(image.Context.Items.GetType());
                    contextSerial.Serialize(contextPart.GetStream(), image.Context.Items);
                    }

                if (image.ContextAsString != null)
                    {
                    Uri contextTextUri = PackUriHelper.CreatePartUri(new System.Uri("Context/Context.txt", UriKind.Relative));
                    System.IO.Packaging.PackagePart contextText = opcWrite.CreatePart(contextTextUri,
                    System.Net.Mime.MediaTypeNames.Text.Plain,
                    CompressionOption.NotCompressed);
                    // LoadOpc decodes with the same Encoding.Default, so the text round-trips only
                    // when both sides share that default encoding. An empty string still creates
                    // an empty Context.txt, which loads back as "" rather than null.
                    byte[] contextBytes = System.Text.Encoding.Default.GetBytes(image.ContextAsString);
                    contextText.GetStream().Write(contextBytes, 0, contextBytes.Length);
                    }
                }
            }

        /// <summary>
        /// Image.bin must exist, because GetPart throws otherwise. Version.xml is not read. Context
        /// parts are optional; when absent, Context and ContextAsString stay null. Metadata is
        /// always null and IsValidRendarioImage is false.
        /// </summary>
        public static AdornedImage LoadOpc(string packageFileName)
            {
            // These null defaults remain in the result for any optional part that is missing.
            RawImage image = null;
            Memento context = null;
            string contextAsString = null;
            using (var opcRead = System.IO.Packaging.Package.Open(packageFileName, FileMode.Open, FileAccess.Read))
                {
                Uri imageUri = PackUriHelper.CreatePartUri(new System.Uri("Image.bin", UriKind.Relative));
                PackagePart imagePart = opcRead.GetPart(imageUri);

                image = RawImage.FromStream(imagePart.GetStream());

                Uri contextXmlUri = PackUriHelper.CreatePartUri(new System.Uri("Context/Context.xml", UriKind.Relative));
                if (opcRead.PartExists(contextXmlUri))
                    {
                    PackagePart contextPart = opcRead.GetPart(contextXmlUri);
                    if (contextPart != null)
                        {
                        var memSerialize =
                            new System.Xml.Serialization.XmlSerializer(typeof(MementoItemCollection));
                        // The whole XML part is read as one MementoItemCollection and wrapped in a
                        // new Memento.
                        var items = (MementoItemCollection)memSerialize.Deserialize(contextPart.GetStream());

                        context = new Memento(items);
                        }
                    }
                Uri contextTextUri = PackUriHelper.CreatePartUri(new System.Uri("Context/Context.txt", UriKind.Relative));
                if (opcRead.PartExists(contextTextUri))
                    {
                    PackagePart contextPart = opcRead.GetPart(contextTextUri);
                    System.IO.Stream stream = contextPart.GetStream();
                    // The buffer is sized to the full part so the text decodes in a single
                    // GetString call.
                    byte[] inBytes = new byte[stream.Length];
                    stream.Read(inBytes, 0, (int)stream.Length);
                    contextAsString = System.Text.Encoding.Default.GetString(inBytes);
                    }
                }
            // This constructor takes no context string, so ContextAsString is assigned afterwards
            // and stays null when Context.txt is absent.
            var adorned= new AdornedImage(image, context);
            adorned.ContextAsString = contextAsString;
            return adorned;
            }

        }
    }
