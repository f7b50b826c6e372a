using System;

using Security.Persistence;

namespace Security.Configuration
{
    /// <summary>
    /// Password-protected key store kept in a catalog file, at &lt;Path&gt;/&lt;Label&gt;/catalog.bin.
    /// </summary>
    public class PscmLocalFileKeyStoreConfiguration : PscmKeyStoreConfiguration
    {
        public override bool IsTemporary => false;

        public override Type Storage => typeof(FileStorage);

        public override string[] FreeParameters => new string[] { "Label", "Path", "Password" };
    }
}
