/*
 * Bitmap-facing view of an adorned image, exposing the bitmap, its quantified metadata and its INI
 * metadata text, all settable.
 */
using System.Drawing;
using Rendario.Common.Metadata.Interfaces.Quantified;

namespace Rendario.Imaging
    {
    public interface IAdornedBitmap
    {
        
        Bitmap Image { get; set; }

        IMetadataQuantified Metadata { get; set; }

        string MetadataAsINI { get; set; }
    }
    }
