using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Schema;
using DORLERIA.Manifest;
using DORLERIA.Publications;
using DORLERIA.Publications.Data;

namespace DORLERIA
{
    /// <summary>The manifest of a collection or publication (manifest.xml): kind, names, participants, access and services.</summary>
    public interface IPublicationManifest
    {
        PublicationACL AccessControl { get; }
        IEnumerable<byte[]> Anchors { get; }
        string Author { get; }
        string CollectionURI { get; }
        ManifestKind CollectionTemplate { get; }
        string CommonName { get; }
        string Description { get; }
        string DisplayName { get; }
        Exception Error { get; }
        IReadOnlyCollection<string> Keywords { get; }
        string MainContentURI { get; }
        string ManifestKindText { get; }
        IEnumerable<SharingParticipant> Participants { get; }
        string PublicationIdentifier { get; }
        DateTime PublicationDate { get; }
        IEnumerable<PublicationResult> Publications { get; }
        PublisherInfo PublisherInfo { get; }
        IEnumerable<PublicationReference> References { get; }
        IEnumerable<string> Repositories { get; }
        IEnumerable<ServiceDescriptor> Services { get; }
        XmlSchema Schema { get; }
        ManifestKind Template { get; }
        TransformationRules Transformations { get; }
        IEnumerable<Exception> ValidateErrors { get; }
        string ToDebugString();
        string GetPropertyText(string propname);
        bool GetPropertyBoolean(string propname);
        IEnumerable<PublicationResult> GetNotifications(SharingParticipant sp);
        void Save(Stream s);
        void ValidateSchema();
        void SetPropertyText(string propname, string value, bool required = false);
        void RemoveProperty(string propname);
        void SetPermission(string username, PublicationPermission permission);
        void SetPermissions(PublicationACL acl, bool replace = false);
        void SetPublications(IEnumerable<PublicationResult> publications, SharingParticipant sp);
        void SetKeywords(params string[] keywords);
        void AddAnchor(byte[] anchor);
        void AddRepository(string location);
        void AddRepositories(IEnumerable<string> arguments);
        void AddParticipant(SharingParticipant sp);
        void AddParticipants(SharingGroup sgroup);
        bool RemoveParticipant(string username);
        void AddReference(PublicationReference pubref);
        void SetServices(IEnumerable<ServiceDescriptor> services);
        void SetPublisherInfo(PublisherInfo info);
    }
}
