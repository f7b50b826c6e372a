/*
 * Reads an XML stream of repository advertisements and returns them as a RepositoryAdCollection.
 * Each element in the "quasadex:schema:manifest" namespace has its subtree handed to
 * XmlManifestFactory, which yields a manifest. Each manifest is then converted to at most one
 * result. Only the RepositoryAdvertisement template produces a result; any other template is
 * logged as a warning and dropped. Results keep the order in which their elements appear in the
 * stream.
 */
using DORLERIA.Manifest;
using DORLERIA.Publications.Data;
using DORLERIA.Repositories.Data;
using Common;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;

namespace DORLERIA.Repositories
{
    internal class RepositoryAdReader
    {
        public static RepositoryAdCollection Parse(Stream input)
        {
            XmlReader reader;
            List<IPublicationManifest> items = new List<IPublicationManifest>();
            using (reader = XmlReader.Create(input))
            {
                while (reader.Read())
                {
                    if (XmlNodeType.Element == reader.NodeType)
                    {
                        if ("quasadex:schema:manifest" == reader.NamespaceURI)
                        {
                            // When the subtree reader is disposed, the outer reader is left on the
                            // element's end tag. Manifest-namespace elements nested inside it are
                            // therefore consumed by this subtree and are not added as separate
                            // items.
                            using (XmlReader subreader = reader.ReadSubtree())
                            {
                                items.Add(ParseManifestElement(subreader));
                            }
                        }
                    }
                }
            }
            RepositoryAdCollection result = new RepositoryAdCollection();
            // ConvertManifest is a lazy iterator, so ToList is what actually runs the conversions
            // and logs the warnings. SelectMany flattens each manifest's zero or one result into
            // the list.
            result.Results = items.SelectMany<IPublicationManifest, RepositoryAdResult>(ConvertManifest).ToList();
            return result;
        }
        /// <summary>
        /// Yields one result for an advertisement manifest and nothing for any other template.
        /// </summary>
        private static IEnumerable<RepositoryAdResult> ConvertManifest(IPublicationManifest manifest)
        {
            RepositoryAdResult result = null;
            switch (manifest.Template)
            {
                case ManifestKind.RepositoryAdvertisement:
                    {
                        result = ConvertRepositoryAdvertisement(manifest);
                    }
                    break;
                default:
                    {
                        Log.CreateWarning().WithHeader("W4805-13: DORLERIA advertisement element [{0}] was not used.", manifest.Template).Submit();
                    }
                    break;
            }
            if (null != result)
                yield return result;
        }
        private static RepositoryAdResult ConvertRepositoryAdvertisement(IPublicationManifest manifest)
        {
            RepositoryAdResult result = new RepositoryAdResult();
            result.DisplayName = manifest.DisplayName;
            // Surrounding whitespace is trimmed, and a null description stays null.
            result.Description = manifest.Description?.Trim();
            // The repository address comes from the manifest property named "Location", not from a
            // property named after RepositoryURI.
            result.RepositoryURI = manifest.GetPropertyText("Location");
            result.LogoURI = manifest.GetPropertyText("LogoURI");
            result.HomePageURI = manifest.GetPropertyText("HomePageURI");
            result.Services = manifest.Services.ToList();
            return result;
        }
        private static IPublicationManifest ParseManifestElement(XmlReader reader)
        {
            IPublicationManifest result = XmlManifestFactory.Read(reader);
            if (null != result)
                return result;
            // If the factory returns null, the whole Parse call fails, and none of the manifests
            // already read are returned.
            throw new NotImplementedException();
        }
    }
}
