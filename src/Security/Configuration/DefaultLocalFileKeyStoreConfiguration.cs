using System;

using Security.Interfaces.KeyStores;
using Security.Persistence;

namespace Security.Configuration
{
    /// <summary>
    /// Key store kept in a catalog file, at &lt;Path&gt;/&lt;Label&gt;/catalog.bin.
    /// </summary>
    public class DefaultLocalFileKeyStoreConfiguration : KeyStoreConfiguration
    {
        public override bool IsTemporary => false;

        public override Type Storage => typeof(FileStorage);

        public override string[] FreeParameters => new string[] { "Label", "Path" };
    }
}
