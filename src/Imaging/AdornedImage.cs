/*
 * Couples a RawImage with quantified metadata, a Memento context and a context string;
 * AdornedImageIO both saves and loads this type. Each longer constructor fills more of these
 * fields, and any field not passed stays null. The IO code treats a null context as absent and
 * skips writing it. ContextAsString and MetadataAsINI share one backing field. Disposal disposes
 * the RawImage and clears the reference.
 */
using System;
using System.Drawing;
using System.Xml;
using Rendario.Common.Imaging.Interfaces;
using Rendario.Common.Metadata.Interfaces.Quantified;
using Rendario.Imaging.IO;
using System.Runtime.Serialization;
using System.Drawing.Imaging;

namespace Rendario.Imaging
    {
    /// <summary>
    /// A RawImage with quantified metadata, a Memento context and a context string. DataContract
    /// serialization carries only Image, ContextAsString, MetadataAsINI and IsValidRendarioImage;
    /// Metadata and Context are not data members.
    /// </summary>
    [DataContract()]
    [KnownType(typeof(RawImage))]
    [KnownType(typeof(Rendario.Common.Metadata.MetadataQuantified))]
    [KnownType(typeof(Rendario.Imaging.RawImage.Encoding))]
    [Serializable()]
    [System.Xml.Serialization.XmlInclude(typeof(Common.Metadata.MetadataQuantified))]
    public class AdornedImage: IMicroscopeImageQuantified, System.IDisposable, Rendario.Imaging.IMetadataImage
        {
        [DataMember]
        public string ContextAsString
            {
            get { return contextAsString; }
            set { contextAsString = value; }
            }

        /// <summary>
        /// Uses the same field as ContextAsString. The TIFF INI text that Save writes from
        /// MetadataAsINI therefore comes back through ContextAsString in Load.
        /// </summary>
        [DataMember]
        public string MetadataAsINI
            {
            get { return this.contextAsString; }
            set { this.contextAsString = value; }
            }

        public void Dispose()
            {
            this.Dispose(true);
            System.GC.SuppressFinalize(this);
            }
        private string contextAsString = null;
        private
            RawImage image;
        private Memento context;

        [DataMember]
        public RawImage Image { 
            get { return image; }
            set { image = value; }
            }

        /// <summary>
        /// Read-only; only the constructors assign it, so the context is fixed once the object is
        /// built.
        /// </summary>
        public Rendario.Imaging.Memento Context { 
            get { return context; } 
            }
        private IMetadataQuantified metadata;

        [DataMember]
        public bool IsValidRendarioImage { get; set; }

        public IMetadataQuantified Metadata
            {
            get { return metadata; }
            set { metadata = value; }
            }

        public AdornedImage(Rendario.Imaging.RawImage image)
            {
            this.image = image;
            }


        public AdornedImage(Rendario.Imaging.RawImage image, Memento context)
            {
            this.image = image;
            this.context = context;
            }


        public AdornedImage(Rendario.Imaging.RawImage image, Memento context, string imageContext)
            {
            this.image = image;
            this.context = context;
            this.contextAsString = imageContext;
            }

        /// <summary>
        /// AdornedImageIO.Load calls this constructor with null for imageContext and sets
        /// ContextAsString afterwards.
        /// </summary>
        public AdornedImage(Rendario.Imaging.RawImage image, Memento context, 
            IMetadataQuantified metadata, string imageContext)
            {
            this.image = image;
            this.context = context;
            this.contextAsString = imageContext;
            this.metadata = metadata;
            }

        public AdornedImage()
            {
            }

        /// <summary>
        /// Disposes the RawImage and nulls the field, so repeated Dispose calls are harmless.
        /// Metadata and context are not disposed.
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
