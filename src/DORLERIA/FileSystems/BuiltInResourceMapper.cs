using System;

namespace DORLERIA.FileSystems
{
    /// <summary>
    /// Maps the name of a file of the built-in resource collection (<c>resource:</c>) to the name of the
    /// embedded resource that holds it: folders of an embedded resource name are separated by dots.
    /// </summary>
    public static class BuiltInResourceMapper
    {
        /// <summary>
        /// The resource name of a file name: "certificates/root.cer" gives "certificates.root.cer".
        /// </summary>
        public static string TranslateResourceName(string name)
        {
            if (name == null) throw new ArgumentNullException(nameof(name));
            return name.Trim().Trim('/', '\\').Replace('/', '.').Replace('\\', '.');
        }
    }
}
