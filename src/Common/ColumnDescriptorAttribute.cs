using System;

namespace Common {

    /// <summary>
    /// Defines the metadata shown for a column by the HtmlTableExtensions.GenerateReportTable method.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class ColumnDescriptorAttribute : Attribute {
        /// <summary>Server-cshtml code for the top table cell on this column.</summary>
        public string CellTemplate { get; }

        /// <summary>If true, the column is discoverable but not initially displayed by default.</summary>
        public bool IsComputed { get; }

        /// <summary>If true, the column is sortable by server operation on the result table and page.</summary>
        public bool IsSortable { get; }

        /// <summary>If true, the column is shown by default without any additional configuration.</summary>
        public bool IsVisibleByDefault { get; }

        /// <summary>Display position of the column. Must be greater than zero to show the column, but are otherwise assigned by layout order.</summary>
        public int Position { get; }

        /// <summary>CSS-style assignment descriptor for the text alignment in column cells.</summary>
        public string TextAlign { get; }

        /// <summary>Size of the column cells specified as a CSS-style whitespace-terminated path suffix (e.g., "px" or "em" units).</summary>
        public string Width { get; private set; }

        /// <summary>Maps to another column name</summary>
        public System.Type Mapping { get; }

        /// <summary>Full name of the column (capitalized if not provided)</summary>
        public string Label { get; set; }

        /// <summary>The name of the section (in a multisection grid) into which the value is rendered, default is 'maingrid'</summary>
        public string GridSection { get; }

        public string DataPrefix { get; }

        public string DataName { get; }

        /// <summary>If true, the column's value may be null.</summary>
        public bool AllowNull { get; }

        /// <summary>Color class of the column cells (e.g., "header").</summary>
        public string Color { get; }

        /// <summary>Priority of the column among the columns.</summary>
        public int Priority { get; }

        /// <summary>If true, the column is hidden.</summary>
        public bool IsHidden { get; set; }

        /// <summary>Same as Width.</summary>
        public string ColumnWidth { get => Width; set => Width = value; }

        /// <summary>Creates a new ColumnDescriptorAttribute with the specified descriptors.</summary>
        public ColumnDescriptorAttribute(string celltemplate = null, bool isvisiblebydefault = false, string textalign = null, bool iscomputed = false, bool issortable = false, string width = null, int position = 0, System.Type mapping = null, string label = null, string gridsection = null, string dataprefix = null, string dataname = null, bool allowNull = false, string color = null, int priority = 0) {
            // Every argument is optional, and attribute arguments must be constants or typeof
            // expressions. Strings and Mapping left unset stay null, flags stay false, and no
            // defaults are filled in here.
            CellTemplate = celltemplate;
            IsVisibleByDefault = isvisiblebydefault;
            IsComputed = iscomputed;
            IsSortable = issortable;
            TextAlign = textalign;
            // Position stays 0 when it is not given.
            Position = position;
            Width = width;
            Mapping = mapping;
            Label = label;
            GridSection = gridsection;
            DataPrefix = dataprefix;
            DataName = dataname;
            AllowNull = allowNull; Color = color; Priority = priority;
        }
    }
}
