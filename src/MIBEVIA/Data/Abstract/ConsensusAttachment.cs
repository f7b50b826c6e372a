/*
 * Abstract base for attachments; it declares no members of its own.
 */
using MIBEVIA.Serialization;

namespace MIBEVIA.Data.Abstract
{
    public abstract class ConsensusAttachment
    {
    }
}
