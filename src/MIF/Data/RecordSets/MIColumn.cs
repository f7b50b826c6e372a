/*
 * Column description for a record descriptor. Clone makes a shallow copy, so the copy shares the
 * Accessor reference until it is replaced.
 */
namespace MIF.Data.RecordSets
{
    public class MIColumn
    {
        public string Name;
        public MIDataType DataType;
        public string CellTemplate;
        public object Accessor;
        public MIColumnFlags Flags;
        public string Width;
        public string TextAlign;
        public string LabelRID;

        public MIColumn Clone() => (MIColumn)MemberwiseClone();
    }
}
