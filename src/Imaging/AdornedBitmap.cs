/*
 * Holds a System.Drawing.Bitmap together with quantified metadata, an optional Memento context and
 * a context string. Callers that work in RawImage reach the bitmap through the explicit
 * IMicroscopeImageQuantified.Image, which converts in both directions on each access.
 * ContextAsString and MetadataAsINI read and write the same field, so setting either one changes
 * both. Disposing releases only the bitmap.
 */
using System;
using System.Drawing;
using System.Runtime.Serialization;
using System.Xml;
using Rendario.Common.Imaging.Interfaces;
using Rendario.Common.Metadata.Interfaces.Quantified;
using Rendario.Imaging.IO;

namespace Rendario.Imaging
    {
    /// <summary>
    /// Bitmap-backed counterpart of AdornedImage. Only Image, ContextAsString, MetadataAsINI and
    /// IsValidRendarioImage are data members, so Metadata and Context do not survive a DataContract
    /// round trip.
    /// </summary>
    [DataContract]
    [KnownType(typeof (System.Drawing.Bitmap))]
    [KnownType(typeof (Rendario.Common.Metadata.MetadataQuantified))]
    [Serializable()]
    [System.Xml.Serialization.XmlInclude(typeof(Common.Metadata.MetadataQuantified))]
    public class
        AdornedBitmap : IMetadataImage,
        Rendario.Common.Imaging.Interfaces.IMicroscopeImageQuantified,
        System.IDisposable, IAdornedBitmap
        {
        [DataMember]
        public string ContextAsString
            {
            get { return contextAsString; }
            set { contextAsString = value; }
            }
        /// <summary>
        /// Aliases ContextAsString through the shared contextAsString field, so AdornedImageIO.Save
        /// writes whichever of the two was set last as the INI text.
        /// </summary>
        [DataMember]
        public string MetadataAsINI
            {
            get { return contextAsString; }
            set { contextAsString = value; }
            }

        public void Dispose()
            {
            this.Dispose(true);
            System.GC.SuppressFinalize(this);
            }
        private string contextAsString = null;
        private
            Bitmap image;
        private Memento context;

        [DataMember] public bool IsValidRendarioImage { get; set; }

        [DataMember]
        public Bitmap Image
            {
            get { return image; }
            set { image = value; }
            }


        /// <summary>
        /// Each get wraps the current bitmap in a new RawImage. Each set replaces the stored bitmap
        /// with value.ToBitmap(), so only pixel data crosses over.
        /// </summary>
        RawImage IMicroscopeImageQuantified.Image
            {
            get { return new RawImage(image); }
            set
                {
                // Default to throwing away all the raw image's meta data in the assignement from Bitmap to RawImage
                image = value.ToBitmap();
                }
            }

        public IMetadataQuantified Metadata
            {
            get { return metadata; }
            set { metadata = value; }
            }

        /// <summary>
        /// Returns the same object as Metadata, but offers it read-only.
        /// </summary>
        public IMetadataQuantified ContextAsMetadata
            {
            get { return metadata; }
            }

        /// <summary>
        /// Only the four-argument constructor sets this; otherwise it is null, and
        /// AdornedImageIO.Save then skips the context block.
        /// </summary>
        public Memento Context
            {
            get { return context; }
            }


        public AdornedBitmap(Bitmap image, IMetadataQuantified metadata)
            {
            this.image = image;
            this.metadata = metadata;
            }


        public AdornedBitmap(Bitmap image, IMetadataQuantified metadata, Memento context, string imageContext)
            {
            this.image = image;
            this.metadata = metadata;
            this.contextAsString = imageContext;
            this.context = context;
            }

        public AdornedBitmap()
            {
            }


        private IMetadataQuantified metadata;

        /// <summary>
        /// Disposes the bitmap and clears the reference, so a second Dispose call does nothing.
        /// Metadata and context are left untouched.
        /// </summary>
        private void Dispose(bool disposing)
            {
            if (null != image)
                {
                image.Dispose();
                image = null;
                }
            }
        }
    }
