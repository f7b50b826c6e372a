/*
 * Gives schema objects a number that starts unassigned at -1 and is fixed by the first AddToSchema
 * call; later calls must repeat the same number but may move the element to a different schema,
 * and -1 itself is never accepted as a number.
 */
using SOLDATRA.Language.Abstract;
using SOLDATRA.Language.Schemas;
using SOLDATRA.LogicalSchema;
using System;

namespace SOLDATRA.Language.Schemas
{
    internal abstract class SchemaElement : NamedObject, ISchemaElement
    {
        protected SchemaElement(string name)
          : base(name)
        {
            this.ID = -1;
        }

        public int
          ID { get; protected set; }

        public ISchema
          Schema { get; private set; }

        public void AddToSchema(ISchema schema, int id)
        {
            if (id == -1)
             { throw new ArgumentException(); }

            if (this.ID == -1)
            {
                this.ID = id;
                this.Schema = schema;
            }
            else
            {
                if (id != this.ID)
                  { throw new InvalidOperationException("E4411-17: schema object was already assigned."); }

                this.Schema = schema;
            }
        }
    }
}
