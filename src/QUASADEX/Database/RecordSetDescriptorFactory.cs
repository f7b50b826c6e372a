using System;
using System.Linq;
using System.Reflection;
using QUASADEX.Commands.Database;
using Common;

namespace QUASADEX.Database
{
  /// <summary>
  /// Builds the record-set descriptor of a record type: one column for each data member marked
  /// with a ColumnDescriptor, in declared order, and the data-set settings of the type.
  /// </summary>
  public static class RecordSetDescriptorFactory
  {
    public static RecordSetDescriptor GetDescriptor(Type type)
      {
      if(type==null)
        throw new ArgumentNullException(nameof(type));

      var z=new RecordSetDescriptor();
      z.RecordType=type;

      var dsa=type.GetCustomAttribute<DataSetDescriptorAttribute>();
      if(dsa!=null)
        {
        z.DataSetName=dsa.DataSetName;
        z.ViewMode=dsa.ViewMode;
        z.EnableAutoGrid=dsa.EnableAutoGrid;
        }

      z.Columns=
        type.GetDataMembersInDeclaredOrder()
          .Select(e => new { member=e, cda=e.Info.GetCustomAttribute<ColumnDescriptorAttribute>() })
          .Where(e => e.cda!=null)
          .Select(e => ConvertColumn(e.member, e.cda))
          .ToList();

      return z;
      }

    private static ColumnDescriptor ConvertColumn(FieldOrPropertyMember member, ColumnDescriptorAttribute cda)
      {
      var z=new ColumnDescriptor();
      z.Name=member.Name;
      z.MemberPath=member.Name;
      z.CellTemplate=cda.CellTemplate;
      z.IsVisibleByDefault=cda.IsVisibleByDefault && !cda.IsHidden;
      z.IsComputed=cda.IsComputed;
      z.IsSortable=cda.IsSortable;
      z.TextAlign=cda.TextAlign;
      z.Width=cda.Width;
      z.Position=cda.Position;
      // an unlabelled column is labelled with its capitalized name
      z.Label=cda.Label ?? char.ToUpperInvariant(member.Name[0]) + member.Name.Substring(1);
      z.GridSection=cda.GridSection;
      z.DataPrefix=cda.DataPrefix;
      z.DataName=cda.DataName;
      return z;
      }
  }
}
