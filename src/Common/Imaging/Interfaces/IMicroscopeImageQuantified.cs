/*
 * Contract for a disposable microscope image that carries a RawImage, quantified metadata,
 * INI-form metadata text and a flag marking it a valid Rendario image.
 */
using System;
using Rendario.Common.Imaging.Interfaces;
using Rendario.Common.Metadata.Interfaces.Quantified;
using Rendario.Imaging;

namespace Rendario.Common.Imaging.Interfaces
    {
    public interface IMicroscopeImageQuantified : IDisposable
        {
        Rendario.Imaging.RawImage Image { get; set; }

        IMetadataQuantified Metadata { get; set; }

        string MetadataAsINI { get; set; }
        bool IsValidRendarioImage { get; set; }
        }
    }
