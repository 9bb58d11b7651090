/*
 * Gives read access to an image's quantified metadata and Memento context, plus settable INI
 * metadata text.
 */
using Rendario.Common.Metadata.Interfaces.Quantified;

namespace Rendario.Imaging
    {
    public interface IMetadataImage
        {
        string MetadataAsINI { get; set; }
        IMetadataQuantified Metadata { get; }
        Memento Context {get;}
        }
    }
