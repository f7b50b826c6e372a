/*
 * Parses a manifest from a stream into a ManifestResult, guided by reader parameters.
 */
using Applications.Chat.Data;
using System.IO;

namespace Applications.Chat.Manifest.Abstract
{
    public interface IManifestReader
    {
        ManifestResult Read(Stream content, ManifestReaderParameters parameters);
    }
}
