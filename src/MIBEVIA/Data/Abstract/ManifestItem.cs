/*
 * Abstract base for manifest items; it declares no members.
 */
using MIBEVIA.Serialization;

namespace MIBEVIA.Data.Abstract
{
    public abstract class ManifestItem
    {
    }
}
