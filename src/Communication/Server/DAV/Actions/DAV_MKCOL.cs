/*
 * MKCOL action: creates a collection at the request path when the path is non-empty, nothing
 * exists there yet, and its parent is an existing collection.
 */
using System.Linq;

namespace Communication.Server.DAV.Actions
{
    internal class DAV_MKCOL : DAVAction
    {
        public DAV_MKCOL(DAVContext davc)
            : base(davc)
        {}

        public override void Execute()
        {
            /* check input parameters */
            var path = Path;
            // An empty path names nothing to create, so it is refused with 403.
            if (path.Length < 1)
                throw new DAVException(403);

            /* check if object already exists */
            var dbinding = GetObjectInfo();
            // An existing object at the path, file or collection, gives 405.
            if (dbinding.IsExisting)
                throw new DAVException(405);

            /* check if specified path exists and is a collection */
            var parentpath = path.Take(path.Length - 1).ToArray();
            var parentbinding = FileSystem.GetSingle(parentpath);
            if (!parentbinding.IsExisting || !parentbinding.IsCollection)
                throw new DAVException(409);

            FileSystem.CreateCollection(dbinding);
        }
    }
}
