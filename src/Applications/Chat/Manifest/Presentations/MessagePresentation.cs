/*
 * Presents a message publication and produces a MessageHeader by default. The header starts from
 * the copied publication properties. It then takes the message intent, collection template and
 * collection URI from the manifest, and a fixed message icon. Disposition is computed lazily and
 * always reports Received.
 */
namespace Applications.Chat.Manifest.Presentations
{
using Manifest.Abstract;
using DORLERIA.Manifest;
using DORLERIA.Publications.Data;
using System;
using System.Collections.Generic;
using Data;

class MessagePresentation : PublicationPresentation
{
    readonly Lazy<MessageDisposition> _disposition;
    protected override Type DefaultPropertyType => typeof(MessageHeader);
    public MessageDisposition Disposition => this._disposition.Value;
    public MessagePresentation(IManifestEntry entry) : base(entry)
    {
        this._disposition = new Lazy<MessageDisposition>(this.ValidateDisposition);
    }

    MessageDisposition ValidateDisposition()
    {
        return MessageDisposition.Received;
    }
    protected override IEnumerable<string> GetRenderingTemplates()
    {
        // Rendering templates are returned in this fixed order, message view first.
        yield return "message";
        yield return "listing";
        yield return "publication-properties";
        yield return "related-messages";
    }
    public override object GetProperties(Type format)
    {
        // A null format selects MessageHeader; any other type is delegated to the base publication
        // presentation.
        format = format ?? this.DefaultPropertyType;
        object result;
        if(format == typeof(MessageHeader))
        {
            result = this.GetMessageHeader();
        }
        else
        {
            result = base.GetProperties(format);
        }
        return result;
    }

    MessageHeader GetMessageHeader()
    {
        var header = new MessageHeader();
        this.CopyProperties(this.PublicationProperties, header);
        header.MessageIntent = this.Manifest.GetPropertyText("MessageIntent");
        header.CollectionTemplate = this.Manifest.GetPropertyText("CollectionTemplate");
        header.CollectionURI = this.Manifest.CollectionURI;
        header.IconRID = "{CHAT.R.Message.Icon}";
        return header;
    }
}
}
