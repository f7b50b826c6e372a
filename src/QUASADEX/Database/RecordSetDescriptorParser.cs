/*
 * Builds a record-set descriptor from XML, taken either from an embedded assembly resource or from
 * an element that is already loaded. The root element supplies the header and the data-set name,
 * plus three table-wide defaults that are kept in this parser's properties. ParseXml must set
 * those defaults before the u:Column children are converted, because ConvertColumn reads them.
 * Each column is filled by reflection, matching the descriptor's data members by name to XML
 * attributes, and then the table defaults are applied on top.
 */
using System.Linq;
using System.Reflection;
using System.Xml;
using QUASADEX.Commands.Database;
using Common;
using Common.Xml;

namespace QUASADEX.Database
{
  public class RecordSetDescriptorParser
  {
    protected string LabelTemplate { get; private set; }
    protected bool IsVisibleByDefault { get; private set; }
    protected bool IsSortableByDefault { get; private set; }

    public RecordSetDescriptor ParseResource(Assembly assembly, string filename)
      {
      RecordSetDescriptor z;
      var doc=new XmlDocument();
      using(var stream = assembly.GetResourceStream(filename))
        doc.Load(stream);

      // A new parser instance does the parsing, so the defaults read from this document are stored
      // on that instance, not on this one.
      z=new RecordSetDescriptorParser().ParseXml(doc.DocumentElement);
      return z;
      }

    public RecordSetDescriptor ParseXml(XmlElement root)
      {
      // Column elements must be in the namespace bound to prefix u; Column elements without that
      // namespace are not selected.
      var manager = new XmlNamespaceManager(root.OwnerDocument.NameTable);
      manager.AddNamespace("u", NSU);

      var z = new RecordSetDescriptor();
      z.Header=root.ReadAttributeString("Header");
      z.DataSetName=root.ReadAttributeString("DataSetName");

      LabelTemplate=root.ReadAttributeString("LabelTemplate");
      IsVisibleByDefault=root.ReadAttributeBoolean("IsVisibleByDefault");
      IsSortableByDefault=root.ReadAttributeBoolean("IsSortableByDefault");

      // ToList runs ConvertColumn immediately, while LabelTemplate and the default flags still
      // hold this root's values.
      z.Columns=
        root.SelectNodes("u:Column", manager).OfType<XmlElement>().Select(ConvertColumn)
          .ToList();

      return z;
      }

    private const string NSU="quasadex:p3757-02:recordset";

    private ColumnDescriptor ConvertColumn(XmlElement e)
      {
      var z = new ColumnDescriptor();
      // Only string, bool and int members are filled; members of any other type keep their initial
      // values. Int members are read as long and then cast to int.
      foreach(var member in z.GetType().GetDataMembers())
        if(member.Type==typeof(string))
          member.SetValue(z, e.ReadAttributeString(member.Name));
        else if(member.Type==typeof(bool))
          member.SetValue(z, e.ReadAttributeBoolean(member.Name));
        else if(member.Type==typeof(int))
          member.SetValue(z, (int)e.ReadAttributeLong(member.Name));

      // When no label was read, the template is used with each $ replaced by the column name; for
      // example, template "$ (units)" with name Width gives "Width (units)".
      if(z.Label==null && LabelTemplate!=null)
        z.Label=LabelTemplate.Replace("$", z.Name);

      // The table default applies only when the column has no IsVisibleByDefault attribute of its
      // own, so an explicit false on a column is kept.
      if(IsVisibleByDefault && !e.HasAttribute("IsVisibleByDefault"))
        z.IsVisibleByDefault=true;

      // Unlike visibility, the sortable default overrides the column: IsSortable becomes true even
      // if the column's own attribute read false.
      if(IsSortableByDefault)
        z.IsSortable=true;

      return z;
      }
    }
}
