/*
 * Attribute naming a cell template key for a field, such as "segment-name" on
 * MIConnector.SourceKey.
 */
using System;

namespace MIF.Data.Attributes
{
    public class MICellTemplateAttribute : Attribute
    {
        public string TemplateKey { get; }            

        public MICellTemplateAttribute(string templatekey)     
        {
            TemplateKey = templatekey;
        }
    }
}
