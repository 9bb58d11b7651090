/*
 * Contract for metadata that can render itself as text.
 */
namespace Rendario.Common.Metadata.Interfaces.Quantified
    {
    public interface IMetadataQuantified
        {
        string Serialize();
        }
    }
