/*
 * Storage that opens local file catalogs. Given CatalogOpenParameters, it turns the path into a
 * full local directory path and opens a labelled catalog there; the path must be an absolute file
 * URI naming an existing directory. Any other datasource goes to the base class, which throws.
 */
using Common;
using Security.Catalogs;
using Security.Interfaces;
using System;
using System.IO;

namespace Security.Persistence
{
    public class FileStorage : Storage
    {
        public override ICatalog OpenCatalog(object datasource)
        {
            if (datasource is CatalogOpenParameters open)
                return new LocalFileCatalog(ValidateLocation(open.Path), open.Label);
            else
                return base.OpenCatalog(datasource);
        }

        private string ValidateLocation(string location)
        {
            if (!Uri.TryCreate(location, UriKind.Absolute, out var uri))
                throw new ArgumentException("E2142-28: security file storage failed to parse location URI.");
            else if (uri.Scheme != "file")
                throw new ArgumentException($"E2142-29: unsupported URI scheme {uri.Scheme.Quote()}.");
            else
            {
                location = uri.LocalPath;

                if (string.IsNullOrEmpty(location))
                    throw new ArgumentException("E2142-27: location parameter is not set.");

                if (!Directory.Exists(location))
                    throw new ArgumentException($"E2142-26: location {location.Quote()} refers to a non-existing directory.");

                return Path.GetFullPath(location);
            }            
        }
    }
}
