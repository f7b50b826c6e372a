/*
 * Tags a class, possibly several times, with a file extension string and an integer priority that
 * defaults to 0.
 */
using System;

namespace QUASADEX.Attributes
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class FileExtensionAttribute : Attribute
    {
        public string Extension { get; private set; }
        public int Priority { get; private set; }

        public FileExtensionAttribute(string ext, int priority = 0)
        {
            Extension = ext;
            Priority = priority;
        }
    }
}
