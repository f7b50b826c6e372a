namespace DORLERIA.Changes
{
    public static class TemplateExtensions
    {
        /// <summary>
        /// Do not descend items with the given template type. Used to filter directory
        /// scans for presentation. Unless an API specifically announces otherwise, all streams
        /// are reported; clients should filter prior to presentation.
        /// </summary>
        public static bool IsUserVisible(this Template template)
        {
            // Only root, file and directory are shown. Every other template, including containers
            // like std_project, is hidden.
            switch (template)
            {
                case Template.root:
                case Template.file:
                case Template.directory:
                    return true;
            }
            return false;
        }

        /// <summary>
        /// A container is a template whose items can hold children. Root and directory are also
        /// user-visible, but std_project is not.
        /// </summary>
        public static bool IsContainer(this Template template)
        {
            switch (template)
            {
                case Template.root:
                case Template.std_project:
                case Template.directory:
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Return true if the specified type of content stream can be opened. False if
        /// content cannot be requested.
        /// ISSUE: This predicate is true only for presently defined types.
        /// </summary>
        public static bool CanHaveContent(this Template template)
        {
            // Only files and attributes report openable content. Containers such as directory
            // return false.
            switch (template)
            {
                case Template.file: // Includes UCF "Containers" and special files in /@/ ("dds.xml").
                case Template.attribute: // Nominally, all attributes should be zero length or have BLOBs and can be opened. Zero length attributes are disallowed.
                    return true;
            }
            return false;
        }
    }
}
