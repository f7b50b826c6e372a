/*
 * Presents a contact publication and produces ContactRecord property sets for the client. The
 * security context is resolved lazily, only once, through the certificate loader. This happens
 * only for user manifests whose parent offers a collection manager. The display name falls back
 * through several manifest properties, and CredentialPresentation and GroupPresentation adjust the
 * record by overriding GetContactProperties.
 */
using Applications.Chat.Data;
using DORLERIA;
using DORLERIA.Publications;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Security.Context;
using Common;

using Applications.Chat.Converters;
using DORLERIA.Security;

namespace Applications.Chat.Manifest.Presentations
{
using Manifest.Abstract;
class ContactPresentation : PublicationPresentation
{
    /// <summary>
    /// Lazy, so the certificate is loaded on the first read of Security and the outcome, including
    /// null, is reused.
    /// </summary>
    readonly Lazy<ISecurityContext> _security;
    protected override Type DefaultPropertyType => typeof(ContactRecord);
    public ISecurityContext Security => this._security.Value;
    /// <summary>
    /// Returns the UPN of the manifest. This property is used to lookup the certificate of the contact.
    /// </summary>
    public string UPN => this.Manifest.GetPropertyText("UPN");
    public ContactPresentation(DORLERIA.Manifest.IManifestEntry entry) : base(entry)
    {
        this._security = new Lazy<ISecurityContext>(this.ValidateSecurity);
    }

    ISecurityContext ValidateSecurity()
    {
        ISecurityContext result = null;
        var manager = this.Entry.Parent.TryGetService<DORLERIA.ICollectionManager>();
        if(null != manager && this.Manifest.Template == DORLERIA.Manifest.ManifestKind.UserManifest)
        {
            try
            {
                // Blocks on the asynchronous load; any failure is logged as a warning instead of
                // propagating, leaving Security null.
                result = DORLERIACertificateLoader.LoadCertificate(manager, this.Entry, null).Result;
            }
            catch(Exception e)
            {
                this.Warning(this.Verbose, "W5045-08: certificate not available " + this.Entry.Path.ToRootedPath().Quote() + ":", e);
            }
        }
        return result;
    }

    protected override string ValidateDisplayName()
    {
        var result = this.Manifest.DisplayName;
        if(null == result)
        {
            // The fallback order is the manifest display name, then first and last name joined by
            // a space with missing parts skipped, then the company name, then the common name.
            // Example: FirstName "Ana" with no LastName gives "Ana". With neither name the join is
            // empty, which becomes null so the next fallback applies.
            result = (new string[] { this.Manifest.GetPropertyText("FirstName"), this.Manifest.GetPropertyText("LastName") }).OfType<string>().ToSeparatorList(" ");
            result = string.IsNullOrEmpty(result) ? null : result;
        }
        if(null == result)
        {
            result = this.Manifest.GetPropertyText("CompanyName");
        }
        if(null == result)
        {
            result = this.Manifest.CommonName;
        }
        return result;
    }

    protected override IEnumerable<string> GetRenderingTemplates()
    {
        yield return "contact";
        yield return "contact-messages";
        foreach(var rt in base.GetRenderingTemplates()) yield return rt;

    }

    public override object GetProperties(Type format)
    {
        // A null format selects ContactRecord; any other type is delegated to the base
        // presentation.
        format = format ?? this.DefaultPropertyType;
        object result;
        if(format == this.DefaultPropertyType)
        {
            result = this.GetContactProperties();
        }
        else
        {
            result = base.GetProperties(format);
        }
        return result;
    }

    protected virtual ContactRecord GetContactProperties()
    {
        var contact = new ContactRecord();
        // Publication properties are copied first so the assignments below override them.
        this.CopyProperties(this.PublicationProperties, contact);
        contact.UPN = this.Manifest.GetPropertyText("UPN");
        contact.FirstName = this.Manifest.GetPropertyText("FirstName");
        contact.LastName = this.Manifest.GetPropertyText("LastName");
        contact.StreetAddress = this.Manifest.GetPropertyText("StreetAddress");
        // The key identifier is the UPN segment after the first slash: "user/ABC/x" gives "ABC",
        // and a UPN with no slash gives null.
        contact.KeyIdentifier = contact.UPN?.Split('/')?.Skip(1)?.FirstOrDefault();
        if(this.Security != null)
        {
            contact.Certificates = ChatCertificateConverter.GetCertificateList(this.Security);
        }
        contact.Actions = ChatMenuFactory.GetActions(this, false, null, null).ToList();
        return contact;
    }
}
}
