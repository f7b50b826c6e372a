/*
 * Places a column value into a nested object. The mapping stands for an intermediate member whose
 * type holds further members, and forwards reading and applying to its single inner mapping, which
 * may itself be another container.
 */
using System;
using System.Data;

namespace Common.Data.Mappings
{
    public class ContainerMapping : Mapping
    {
        public Type ContainerType => Member.Type;
        public Mapping InnerMapping { get; private set; }

        public ContainerMapping(FieldOrPropertyMember member, int index)
        {
            Member = member; Index = index;
        }

        public override object ReadValue(IDataReader reader)
        {
            return InnerMapping.ReadValue(reader);
        }

        public override void Apply(IDataReader reader, object record)
        {
            // A NULL column leaves the member as it is, so no empty container object is created.
            if (ReadValue(reader) != null)
            {
                var complex = Member.GetValue(record);

                if (complex == null)
                {
                    // The member's type needs a public parameterless constructor here.
                    complex = Activator.CreateInstance(ContainerType);
                    Member.SetValue(record, complex);
                }

                InnerMapping.Apply(reader, complex);
            }
        }

        public override void AddInnerMapping(Mapping inner)
        {
            // A second inner mapping throws InvalidOperationException, so each container has
            // exactly one.
            if (InnerMapping == null)
                InnerMapping = inner;
            else
                throw new InvalidOperationException();
        }
    }
}
