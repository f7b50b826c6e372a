/*
 * Describes a tabular record set for display: column descriptions plus record type, header,
 * command template and attached actions. The Actions lists on columns and on the record set start
 * null. WithAction creates the list on first use, appends to it and returns the same instance for
 * chaining.
 */
using QUASADEX.Attributes;
using QUASADEX.Commands.Workspace;
using QUASADEX.Interfaces;
using System;
using System.Collections.Generic;

namespace QUASADEX.Commands.Database
{
    public class ColumnDescriptor
    {
        public string Name;
        public string MemberPath;
        public string DataPrefix;
        public string DataName;
        public string Label;
        public string CellStyle;
        public string CellClassName;
        public string CellTemplate;
        public string GridSection;
        public string HeaderTemplate;
        public bool IsAggregate;
        public bool IsComputed;
        public bool IsSortable;
        public bool IsDetailHidden;
        /// <summary>
        /// Defaults to true, so a column counts as visible unless it is set otherwise.
        /// </summary>
        public bool IsVisibleByDefault = true;
        public string Width;
        public string TextAlign;
        public List<ActionCommandDescriptor> Actions;
        public int Position;

        /// <summary>
        /// Marked NonSerialized, so serializers that honour that attribute skip this delegate.
        /// </summary>
        [NonSerialized]
        public Func<object, object> Mapping;

        /// <summary>
        /// This is a shallow copy. The clone shares the Actions list and the Mapping delegate with
        /// the original, so WithAction on either one changes both when the list already exists.
        /// </summary>
        public ColumnDescriptor Clone() => (ColumnDescriptor)MemberwiseClone();

        public ColumnDescriptor WithAction(ActionCommandDescriptor action)
        {
            Actions = Actions ?? new List<ActionCommandDescriptor>();
            Actions.Add(action);
            return this;
        }
    }

    [HtmlConverter("DatabaseToHtmlConverter")]
    public class RecordSetDescriptor
    {
        /// <summary>
        /// Not initialised, so it stays null until a caller assigns a list.
        /// </summary>
        public List<ColumnDescriptor> Columns;
        public string Header;
        public Type RecordType;
        public ICommandWithTableViewSupport CommandTemplate;
        public List<ActionCommandDescriptor> Actions;
        public Object Origin;
        public string RenderingControlType;
        public string DataSetName;
        public string ViewMode;

        public bool EnableAutoGrid;

        public RecordSetDescriptor WithAction(ActionCommandDescriptor action)
        {
            Actions = Actions ?? new List<ActionCommandDescriptor>();
            Actions.Add(action);
            return this;
        }
    }
}
