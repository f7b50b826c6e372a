/*
 * Extensions on manifest entries for reading a named file's bytes from the entry's change set and
 * for classifying the entry as a container or a user contact.
 */
using DORLERIA.Changes;
using DORLERIA.Extensions;
using DORLERIA.Manifest;
using DORLERIA.Publications;
using DORLERIA.Security.Data;
using DORLERIA.Streams;
using Common;
using System;
using System.Threading.Tasks;


namespace DORLERIA.Security
{
    public static class DORLERIAManifestCacheExtensions
    {   
        /// <summary>
        /// Get the bytes of a specified manifest-file.
        /// </summary>
        public static async Task<byte[]> ReadFileContent(this IManifestEntry mentry, string filename)
        {
            byte[] result = null;

            // read file-bytes...
            var bs = mentry.ChangeSet.BindingSource as IRepositoryBindingSource;
            Change file = mentry.Self.ExtractChange(filename);
            // Returns null, with no read attempted, when the entry's change set has no change with
            // this name.
            if (file != null)
            {
                // downloaded as the signed-in user (the default security of the cache's collection manager)
                result = await DORLERIAStreamFactory.ReadFileBytesAsync(file, bs, mentry.Parent.TryGetService<ICollectionManager>()?.DefaultSecurity);
            }

            return result;
        }


        public static bool IsContainer(this IManifestEntry mentry)
        {
            return mentry.Self.Kind.IsContainer();
        }

        public static bool IsContact(this IManifestEntry mentry)
        {
            // A missing manifest compares as null against UserManifest, so it yields false rather
            // than throwing.
            return (mentry.Manifest?.Template == ManifestKind.UserManifest);
        }
    }
}
