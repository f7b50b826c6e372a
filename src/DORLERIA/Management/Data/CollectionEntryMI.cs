namespace DORLERIA.Management.Data
{
    // M4333-27: transport structure for external MI requests
    public class CollectionEntryMI
    {
        /// <summary>
        /// Plain fields that carry the MI record values.
        /// </summary>
        public string CollectionURI;
        public string FileName;
    }
}
