/*
 * A mapping whose value is the raw column value at Index, passed through a caller-supplied
 * converter.
 */
using System;
using System.Data;

namespace Common.Data.Mappings {
    public class CustomMapping : Mapping {
        protected Func<object, object> Converter { get; }

        public CustomMapping(FieldOrPropertyMember member, int index, Func<object, object> converter) {
            Index = index;
            Member = member;
            Converter = converter;
        }

        public override object ReadValue(IDataReader reader) {
            // GetValue returns DBNull.Value for a database NULL, so the converter receives
            // DBNull.Value rather than null.
            var value = reader.GetValue(Index);
            return Converter(value);
        }
    }
}
