/*
 * Converts record sets whose descriptor names a CLR record type into untyped form. Each item
 * becomes an MIRecord of field values in column order, and the columns lose their accessors.
 * NormalizeDescriptor runs first, so a descriptor given as a Type and one given as an
 * MIRecordDescriptor take the same path.
 */
using System;
using System.Linq;
using MIF.Data;
using MIF.Data.RecordSets;
using MIF.Reader;
using MIF.Serialization;

namespace MIF.Converters
{
    public class MIRecordSetConverter
    {
        /// <summary>
        /// Shallow copy of the column with Accessor cleared, so the untyped descriptor carries no
        /// per-type reading data.
        /// </summary>
        private static MIColumn CloneUnTyped(MIColumn c)
        {
            MIColumn clone = c.Clone();
            clone.Accessor = null;
            return clone;
        }
        
        public static MIRecordSet MakeUnTyped(MIRecordSet argument)
        {
            MIRecordSet rs;
            MIRecordDescriptor d = NormalizeDescriptor(argument.Descriptor);
            Type t = d.RecordType;
            // A descriptor without a RecordType is already untyped, so the argument goes back
            // unchanged.
            if (null != t)
            {
                rs = new MIRecordSet();
                rs.Path = argument.Path;
                rs.Flags = argument.Flags;
                rs.TotalCount = argument.TotalCount;
                rs.Offset = argument.Offset;
                rs.Items = new System.Collections.Generic.List<object>();
                // The new descriptor gets no RecordType, so the resulting set reports IsTyped as
                // false.
                MIRecordDescriptor utDescriptor = new MIRecordDescriptor();
                utDescriptor.TypeIdentifier = d.TypeIdentifier;
                utDescriptor.Fields = d.Fields.Select(CloneUnTyped).ToList();
                rs.Descriptor = utDescriptor;
                foreach(object o in argument.Items)
                {
                    MIRecord record = new MIRecord();
                    record.Fields = new System.Collections.Generic.List<object>();
                    foreach (MIColumn c in d.Fields)
                    {
                        // Reads each column's value from the item in descriptor order; for
                        // example, three columns give a three-entry field list.
                        record.Fields.Add(MIRecordReader.ReadFieldValue(t, c, o));
                    }
                    rs.Items.Add(record);
                }
            }
            else
            {
                // The same instance is returned, not a copy.
                rs = argument;
            }
            
            return rs;
        }

        public static MIRecordDescriptor NormalizeDescriptor(object argument)
        {
            MIRecordDescriptor d;
            // Only a Type or an MIRecordDescriptor is accepted. Null matches neither pattern, so
            // it also ends in the ArgumentException.
            switch (argument)
            {
                case Type t:
                    d = MIDescriptorFactory.Instance.GetDescriptor(t);
                    break;
                case MIRecordDescriptor rd:
                    d = rd;
                    break;
                default:
                    throw new ArgumentException($"E4106-37: MI record descriptor argument [{argument}] was not accepted.");
            }

            return d;
        }
    }
}
