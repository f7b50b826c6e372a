using MIBEVIA.Data.Abstract;
using MIBEVIA.Serialization;


namespace MIBEVIA.Data.Manifest
{
    /// <summary>
    /// Manifest item naming the account and institute that hold a bailment.
    /// </summary>
    public class BailmentDeclaration : ManifestItem
    {
        public string AccountNumber;      // Bailment account number
        public string AccountOwnerName;   // Name of the bailment account owner
        public string Institute;          // Name of an institute or financial association
    }
}
