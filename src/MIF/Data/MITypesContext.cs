namespace MIF.Data
{
    using System.Collections.Generic;

    using MIF.Data.Attributes;

    using ColumnHidden = MIF.Data.Attributes.MIColumnHiddenAttribute;

    /// <summary>
    /// Settings passed to an MI adapter.
    /// </summary>
    public class MIAdapterParameters
    {
        public string ProgramFilter;
    }

    public class MIComponent
    {
        /// <summary>
        /// Rendered through the segment-name template, so the key is shown as a path segment name.
        /// </summary>
        [MICellTemplate("segment-name")]
        public string Key;

        [ColumnHidden]
        public string TypeIdentifier;

        [MICellTemplate("tag-list")]
        public List<string> Tags;
    }

    /// <summary>
    /// A named collection that a source lists in reply to a query with no path.
    /// </summary>
    public class MICollection
    {
        [MICellTemplate("segment-name")]
        public string Name;

        /// <summary>
        /// Parameterless constructor kept for code that creates an instance and sets Name
        /// afterwards.
        /// </summary>
        public MICollection()
        {
        }

        public MICollection(string name)
        {
            this.Name = name;
        }
    }
}
