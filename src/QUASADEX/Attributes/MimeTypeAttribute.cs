/*
 * Tags a class with one or more MIME type strings, each with an integer priority that defaults to
 * 0.
 */
using System;

namespace QUASADEX.Attributes
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple=true)]
    public class MimeTypeAttribute : Attribute
    {
        public string Mime { get; private set; }
        public int Priority { get; private set; }

        public MimeTypeAttribute(string mime, int priority = 0)
        {
            Mime = mime;
            Priority = priority;
        }
    }
}
