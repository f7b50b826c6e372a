/*
 * A read-only view of a manifest entry for display: its title, URI, main content URI, description,
 * manifest and kind, publications, search result and rendering templates, plus read-only and
 * ownership flags.
 */
using Applications.Chat.Data;
using DORLERIA.Manifest;
using System.Collections.Generic;

namespace Applications.Chat
{
    public interface IPresentation
    {
        IManifestEntry Entry { get; }
        string Description { get; }
        bool IsReadOnly { get; }
        bool IsPublicationOwner { get; }
        string MainContentURI { get; }
        DORLERIA.IPublicationManifest Manifest { get; }
        string ManifestKind { get; }
        ManifestKind Kind { get; }
        IEnumerable<ManifestResult> Publications { get; }
        object Properties { get; }
        string PublicationKind { get; }
        SearchResult SearchResult { get; }
        IEnumerable<string> RenderingTemplates { get; }
        string Title { get; }
        string URI { get; }
        /// <summary>
        /// Complements the untyped Properties getter by taking the wanted format as a System.Type.
        /// </summary>
        object GetProperties(System.Type format);
    }
}
