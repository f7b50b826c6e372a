namespace Applications.Chat.Manifest
{
#region using

using DORLERIA;
using DORLERIA.Changes;
using DORLERIA.FileSystems;
using DORLERIA.Manifest;
using DORLERIA.Publications;
using DORLERIA.Publications.Data;
using DORLERIA.Security;
using DORLERIA.Streams;
using Common;
using Data;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using CHATAccessControl = Applications.Chat.Data.AccessControlCollection;
using Security.Context;

#endregion

/// <summary>
/// Publication manifest utility generates XML from PublicationResults.
/// </summary>
public class ManifestGenerator
{
    /// <summary>
    /// Publication results added through WithPublication; never holds null entries.
    /// </summary>
    readonly List<PublicationResult> _presults;

    /// <summary>
    /// Gets the template name of the manifest.
    /// </summary>
    public string ManifestTemplate{get;private set;}
    /// <summary>
    /// Gets or sets the security context used for the publication. This object is required
    /// to supply a valid certificate used for the publication of the manifest.
    /// </summary>
    public ISecurityContext Author { get; set; }
    /// <summary>
    /// Gets or sets a structure to be marshaled to yield the manifest content.
    /// This would generally be XML as defined for the manifest but it isn't required.
    /// If defined the properties edited will be included in the manifest,
    /// </summary>
    public object Properties { get; set; }
    /// <summary>
    /// Gets the list of publication results.
    /// </summary>
    protected IEnumerable<PublicationResult> PR => 0 < this._presults.Count ? this._presults : null;
    /// <summary>
    /// Constructor for the XML manifest generator.
    /// </summary>
    public ManifestGenerator()
    {
        this._presults = new List<PublicationResult>();
    }
    /// <summary>
    /// Gets a value indicating whether warning messages are to be shown.
    /// </summary>
    protected bool ShowWarnings => false;
    public override string ToString() => this.GetType().Name;
    protected void Trace(bool condition, string message, params object[] data)
    {
        if(condition)
        {
            Log.CreateDebug().WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
        }
    }
    protected void Warning(bool condition, string message, params object[] data)
    {
        if(condition)
        {
            Log.CreateWarning().WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
        }
    }
    /// <summary>
    /// Fluent setters return this so a generator can be configured in one chained expression.
    /// </summary>
    public ManifestGenerator WithAuthor(ISecurityContext security)
    {	
        this.Author = security;
        return this;
    }

    public ManifestGenerator WithTemplate(string template)
    {	
        this.ManifestTemplate = template;
        return this;
    }

    public ManifestGenerator WithProperties(object something)
    {	
        this.Properties = something;
        return this;
    }
    /// <summary>
    /// A null result is ignored so callers may pass optional results without checking.
    /// </summary>
    public ManifestGenerator WithPublication(PublicationResult pr)
    {
        if(pr != null) this._presults.Add(pr);
        return this;
    }    	
    /// <summary>
    /// Writes manifest.xml into the change set, then, only for a user manifest with no
    /// publications, the author's certificate as certificate.cer.
    /// </summary>
    public void WriteTo(ChangeSet cset)
    {
        X509Certificate2 credential;
        using(var stream = new DORLERIAStream())
        {
            WriteManifestXML(stream);
            WriteFile(cset, @"manifest.xml", stream);
        }
        // A missing author or a context without a certificate leaves credential null, which skips
        // the certificate file.
        credential = this.Author?.GetX509Certificate2(false);
        // Add the certificate of the author when the user manifest is published.
        if(null != credential && "UserManifest" == this.ManifestTemplate && null == PR) // only on publication of the user.
        {
            using(var stream = new DORLERIAStream())
            {
                stream.Write(credential.RawData);
                this.WriteFile(cset, @"certificate.cer", stream);
            }
        }
    }
    /// <summary>
    /// Returns null when Properties is null or has no data member of that name.
    /// </summary>
    object ReadProperty(string name)
    {
        object value;
        var info = this.Properties?.GetType().GetDataMember(name);
        if(info != null)
        {
            value = info.GetValue(this.Properties);
        }
        else
        {
            value = null;
        }
        this.Trace(true, "M4382-18: property " + name.Quote() + ": " + (value?.ToString()), System.Array.Empty<object>());
        return value;
    }

    /// <summary>
    /// Replaces any existing element with the same file name, so writing twice leaves one copy.
    /// </summary>
    void WriteFile(ChangeSet cset, string filename, DORLERIAStream content)
    {
        IStreamContent record;
        var loc = content.PersistedLocator;
        record = new DORLERIA4260Content(null,loc);
        cset.ReplaceElement(ChangeSetFactory.File(filename, record, null, null));
    }
    /// <summary>
    /// Order matters: properties and publications must be applied before schema validation, and
    /// validation before saving.
    /// </summary>
    void WriteManifestXML(System.IO.Stream stream)
    {
        
        IPublicationManifestTemplate edited = XmlManifestFactory.Create(this.ManifestTemplate);
        // ApplyProperties dereferences its argument, so it is only called when Properties is
        // set.
        if(this.Properties != null) this.ApplyProperties(edited, this.Properties);
        this.ApplyPublications(edited);
        edited.ValidateSchema();
        using(var output = new System.IO.MemoryStream())
        {
            edited.Save(output);
            // The buffer is rewound twice, once for the trace read and once for the copy; without
            // the second rewind nothing would be copied.
            output.Position = 0;
            this.Trace(true, "M4382-16: generated 'manifest.xml' [" + this.ManifestTemplate + "] " + output.Length + " bytes:", new System.IO.StreamReader(output).ReadToEnd());
            output.Position = 0;
            output.CopyTo(stream);
        }
    }
    /// <summary>
    /// Strings become property text and access control lists become permissions; any other non-null
    /// member is skipped with an optional warning; null members are ignored.
    /// </summary>
    void ApplyProperties(IPublicationManifestTemplate edited, object argument)
    {
        var iter = argument.GetType().GetDataMembers();
        foreach(var info in iter)
        {
            object value = info.GetValue(argument);

            if(value is string text)
            {
                edited.SetPropertyText(info.Name, text, false);				
            }
            else if(value is CHATAccessControl acl)
            {					
                if(acl.Entries != null)
                {
                    foreach(var entry in acl.Entries)
                    {
                        // Permission names are matched case-insensitively, so "read" and "Read"
                        // parse alike; an unknown name throws and stops the whole manifest.
                        if(Enum.TryParse(entry.Permission, true, out PublicationPermission permission))
                        {
                            edited.SetPermission(entry.UserName, permission);
                        }
                        else
                        {
                            throw new ArgumentException("E4436-16: access permission " + entry.Permission.Quote() + " was not accepted.");
                        }
                    }
                }
            }
            else if(value != null)
            {
                this.Warning(this.ShowWarnings, "W4435-12: member " + info.Name.Quote() + " was not applied.");
            }
        }
    }
    void ApplyPublications(IPublicationManifestTemplate dom)
    {
        dom.SetPublications(this._presults, null);
    }	
}
}
