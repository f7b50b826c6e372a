namespace Applications.Chat.Manifest
{
#region using

using DORLERIA;
using Common;
using DORLERIA.Changes;

using System.Collections.Generic;
using System.IO;
using System.Security;
using DORLERIA.Manifest;

using Data;

using DORLERIA.Web.DAV;
using Communication.Interfaces;
using System;

using AccessControlCollection = Data.AccessControlCollection;

#endregion



/// <summary>
/// Details a <see cref="DORLERIA.Changes.Change">Change</see> target element for presentation.
/// </summary>
/// <remarks>
/// The class wraps a <see cref="DORLERIA.Changes.ChangeSet"/> element with a collection of metadata and properties
/// used to show color coding, icon presentation or other metadata rendering within the client application.
/// </remarks>
public abstract class PresentationModel
{
    /// <summary>
    /// Lazy so the path and presentation are computed once, on first use.
    /// </summary>
    readonly Lazy<string> _uri;
    readonly Lazy<IPresentation> _presentation;
    /// <summary>
    /// Gets the access control for the element.
    /// </summary>
    public AccessControlCollection AccessControl => Chat.Converters.AccessControlOperations.FromPublicationManifest(this.CacheEntry.Manifest);
    public IManifestEntry CacheEntry { get; }
	
    public ChangeSet ChangeSet => this.CacheEntry.ChangeSet;
    public string[] Path => this.CacheEntry.Path;
    public IPresentation Presentation => this._presentation.Value;
    public string PublicationIdentifier => this.CacheEntry.Manifest?.PublicationIdentifier;
    public Change Self => this.CacheEntry.Self;
    /// <summary>
    /// Entries without a manifest report ManifestKind.None.
    /// </summary>
    public ManifestKind Template => this.CacheEntry.Manifest?.Template ?? ManifestKind.None;
    public string URI => this._uri.Value;
    public PresentationModel(IManifestEntry manifest)
    {
        // A null entry is rejected at construction so all derived properties can dereference
        // CacheEntry.
        CacheEntry = manifest ?? throw new System.ArgumentNullException("manifest");
        this._uri = new Lazy<string>(()=>this.CacheEntry.Path.ToRootedPath());
        this._presentation = new Lazy<IPresentation>(this.ValidatePresentation);
    }
	
    /// <summary>
    /// When overridden returns the Presentation for using within the UX.
    /// </summary>
    protected virtual IPresentation ValidatePresentation()
    {
        return PresentationFactory.GetPresentation(CacheEntry);
    }

    public virtual IEnumerable<PublicationTemplate> GetPublicationTemplates()
    {
        return PublicationTemplateFactory.GetPublicationTemplates(this.Presentation);
    }
    /// <summary>
    /// createif asks implementations to create a missing object when they can.
    /// </summary>
    public abstract IAONDAVObject GetDAVObject(IDAVFileSystemBinding2 fs, bool createif = false);
}
}
