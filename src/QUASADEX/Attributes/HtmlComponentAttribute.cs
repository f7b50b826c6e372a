/*
 * Names a component for a class. AllowMultiple lets one class carry several component names.
 */
using System;


namespace QUASADEX.Attributes
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple=true)]
    public class HtmlComponentAttribute : Attribute
    {
        public readonly string ComponentName;

        public HtmlComponentAttribute(string componentname)
        {
            ComponentName = componentname;
        }
    }
}
