/*
 * Base class for a mapping from one data reader column, found at Index, onto a field or property
 * of a record.
 */
using System;
using System.Data;

namespace Common.Data.Mappings {
    public abstract class Mapping {
        public int Index;

        public FieldOrPropertyMember Member;

        public abstract object ReadValue(IDataReader reader);

        public virtual void Apply(IDataReader reader, object record) {
            // A null result leaves the member unchanged, while DBNull.Value is not null and is
            // passed on to SetValue.
            var value = ReadValue(reader);
            if (value != null)
                Member.SetValue(record, value);
        }

        /// <summary>
        /// Throws by default, so only subclasses that override it accept inner mappings.
        /// </summary>
        public virtual void AddInnerMapping(Mapping inner) => throw new InvalidOperationException();
    }
}
