/*
 * Builds MIRecordSet instances whose descriptors come from the MIDescriptorFactory singleton,
 * looked up by CLR type.
 */
using System.Linq;
using System.Collections.Generic;
using MIF.Serialization;

namespace MIF.Data
{
    public static class MIRecordSetFactory
    {
        /// <summary>
        /// Copies the items into a new object list, so later changes to the source sequence do not
        /// reach the record set.
        /// </summary>
        public static MIRecordSet Create<T>(string path, IEnumerable<T> items, MIRecordSetFlags flags=MIRecordSetFlags.None)
        {
            MIRecordSet rs = new MIRecordSet();
            rs.Path = path;
            rs.Flags = flags;
            rs.Descriptor = MIDescriptorFactory.Instance.GetDescriptor(typeof(T));     
            rs.Items = items.Cast<object>().ToList();
            return rs;
        }
        
        /// <summary>
        /// Leaves Items null; the caller must fill it, as CreateCollection does.
        /// </summary>
        public static MIRecordSet Create(string path, System.Type type=null, MIRecordSetFlags flags=MIRecordSetFlags.None)
        {
            MIRecordSet rs = new MIRecordSet();
            rs.Path = path;
            rs.Flags = flags;
            rs.Descriptor = MIDescriptorFactory.Instance.GetDescriptor(type);     
            return rs;
        }

        /// <summary>
        /// Wraps one value as a single-record set with path "." and a one-item list.
        /// </summary>
        public static MIRecordSet CreateSelf<T>(T argument)
        {
            MIRecordSet rs = new MIRecordSet();
            rs.Path = ".";
            rs.Flags = MIRecordSetFlags.SingleRecord;
            rs.Descriptor = MIDescriptorFactory.Instance.GetDescriptor(typeof(T));     
            rs.Items = new List<object>();
            rs.Items.Add(argument);
            return rs;
        }
        
        /// <summary>
        /// Passing no items gives a collection set with an empty list.
        /// </summary>
        public static MIRecordSet CreateCollection(params MICollection[] items)
        {
            MIRecordSet rs = MIRecordSetFactory.Create("Collection", typeof(MICollection), MIRecordSetFlags.Collection);
            rs.Items = items.Cast<object>().ToList();
            return rs;
        }
    }
}
