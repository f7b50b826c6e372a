/*
 * Maps one field or property of an object to and from a BER node, with one subclass per kind of
 * member. The value descriptors (string, binary, long, DateTime, enum) put a single universal-type
 * node inside a wrapper node that carries the member's Tag. The collection and object descriptors
 * pass items back to the serializer context for recursive encoding. AppendTo reads the member from
 * the owning object and adds the built node to the parent container. ParseFrom takes that tagged
 * node and returns the member value without assigning it. Tag and Member must be set before either
 * method is called.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

using Common;

namespace Serialization.BER
{
    public abstract class BERElementDescriptor
    {
        public Tag Tag;
        public FieldOrPropertyMember Member;

        public abstract object ParseFrom(IBERSerializerContext s, BERNode e);

        /// <summary>
        /// A null member value, or a null node from ConstructNode, adds no child at all, so an
        /// absent value is written by leaving it out.
        /// </summary>
        public virtual void AppendTo(IBERSerializerContext s, BERNode c, object m)
        {
            // get value
            var value = Member.GetValue(m);

            if (value != null)
            {
                // construct node from value
                // construct container node with tag (member tag)
                // add initial node to container node
                var node = ConstructNode(s, value);
                if (node != null)
                {
                    c.Nodes.Add(node);
                }
            }
        }

        /// <summary>
        /// The base throws NotSupportedException, so every subclass used with AppendTo must
        /// override this.
        /// </summary>
        protected virtual BERNode ConstructNode(IBERSerializerContext s, object value)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// For a string member with value "abc", this gives a node tagged with Tag that holds one
        /// UTF8String child "abc".
        /// </summary>
        protected BERNode ConstructWrapper(BERNode inner)
        {
            var w = new BERNode(Tag);
            w.Nodes.Add(inner);
            return w;
        }

        /// <summary>
        /// Reverses ConstructWrapper: the tagged node must hold exactly one child, and that child
        /// is returned; no children or several children throw ArgumentException.
        /// </summary>
        protected BERNode RemoveWrapper(BERNode e)
        {
            if (e.Nodes.Count == 0)
            {
                throw new ArgumentException("inner BER node of a value element is empty.");
            }

            if (e.Nodes.Count > 1)
            {
                throw new ArgumentException("inner BER node of a value element contains more than one element.");
            }

            return e.Nodes[0];
        }
    }

    abstract class BERValueElementDescriptor: BERElementDescriptor
    {
    }

    class BERStringElementDescriptor: BERValueElementDescriptor
    {
        protected override BERNode ConstructNode(IBERSerializerContext s, object value)
        {
            // add UTF8String node.
            // wrap string node in an element node, that the caller can add to the parent.
            //  string node ist "initial node" of this value node.
            return ConstructWrapper(BERNode.CreateUTF8String((string)value));
        }

        public override object ParseFrom(IBERSerializerContext s, BERNode e)
        {
            e = RemoveWrapper(e);

            // node must be an UTF8 string element.
            if ((GenericTag)e.Tag != (GenericTag)UniversalTags.UTF8String)
            {
                // Only the string descriptor checks the inner tag; the other value descriptors
                // read the inner node as it is.
                throw new ArgumentException("expected [UTF8String] tag, found [" + e.Tag + "].");
            }

            return e.GetUTF8String();
        }
    }

    class BERBinaryElementDescriptor: BERValueElementDescriptor
    {
        protected override BERNode ConstructNode(IBERSerializerContext s, object value)
        {
            return ConstructWrapper(BERNode.CreateOctetString((byte[])value));
        }

        public override object ParseFrom(IBERSerializerContext s, BERNode e)
        {
            e = RemoveWrapper(e);
            // Returns the raw contents of the inner node without checking its tag.
            return e.Value;
        }
    }

    class BERLongElementDescriptor: BERValueElementDescriptor
    {
        protected override BERNode ConstructNode(IBERSerializerContext s, object value)
        {
            // The cast unboxes, so the member value must be a boxed long; a boxed int throws
            // InvalidCastException.
            return ConstructWrapper(BERNode.CreateSignedInteger((long)value));
        }

        public override object ParseFrom(IBERSerializerContext s, BERNode e)
        {
            e = RemoveWrapper(e);
            return e.GetInt64();
        }
    }

    class BERDateTimeElementDescriptor: BERValueElementDescriptor
    {
        protected override BERNode ConstructNode(IBERSerializerContext s, object value)
        {
            // A default or MaxValue DateTime returns null, so AppendTo adds no node for it.
            var datetime = (DateTime)value;

            // skips default-initializer or pseudo maxvalue.
            if (datetime != default(DateTime) && datetime != System.DateTime.MaxValue)
            {
                return ConstructWrapper(BERNode.CreateUTCTime(datetime));
            }

            return null;
        }

        public override object ParseFrom(IBERSerializerContext s, BERNode e)
        {
            e = RemoveWrapper(e);
            return e.GetUTCTime();
        }
    }

    class BERCollectionElementDescriptor: BERElementDescriptor
    {
        /// <summary>
        /// The items go directly under the Tag node with no extra wrapper, which is why ParseFrom
        /// treats every child of its node as one item.
        /// </summary>
        protected override BERNode ConstructNode(IBERSerializerContext s, object value)
        {
            var node = new BERNode(Tag);
            foreach (var item in (IEnumerable)value)
            {
                node.Nodes.Add(s.SerializeToNode(item));
            }
            return node;
        }

        public override object ParseFrom(IBERSerializerContext s, BERNode c)
        {
            var l = new List<object>();

            foreach (var e in c.Nodes)
            {
                l.Add(s.DeserializeFromNode(e));
            }

            // The member's declared type chooses the container: arrays are built by
            // ConstructArray, IList types are created and filled in order, and any other type
            // throws.
            var mtype = this.Member.Type;
            if (mtype.IsArray)
            {
                return ConstructArray(mtype, l);
            }
            else
            if (typeof(IList).IsAssignableFrom(mtype))
            {
                // Activator.CreateInstance needs a public parameterless constructor on the member
                // type.
                var alist = (IList)Activator.CreateInstance(mtype);
                foreach (var item in l)
                {
                    alist.Add(item);
                }
                return alist;
            }
            else
            {
                throw new NotSupportedException("Error E2043-03: collection type [" + mtype.FullName + "] is not supported.");
            }
        }

        /// <summary>
        /// Copies the items into a typed array of the same length; SetValue throws if an item
        /// cannot be stored as the element type.
        /// </summary>
        object ConstructArray(Type mtype, IList<object> list)
        {
            var e = mtype.GetElementType();

            var a = Array.CreateInstance(e, list.Count);
            for (int i = 0; i < list.Count; ++i)
            {
                a.SetValue(list[i], i);
            }

            return a;
        }
    }

    class BERObjectElementDescriptor: BERElementDescriptor
    {
        /// <summary>
        /// Works like ConstructWrapper, but the inner node comes from the context, so nested
        /// objects are encoded recursively.
        /// </summary>
        protected override BERNode ConstructNode(IBERSerializerContext s, object value)
        {
            // creates a wrapper element.
            // add value (object) to wrapper element.
            var e = new BERNode(Tag);
            e.Nodes.Add(s.SerializeToNode(value));
            return e;
        }

        public override object ParseFrom(IBERSerializerContext s, BERNode c)
        {
            // The wrapper must hold exactly one serialized object.
            if (!(c.Nodes.Count == 1))
            {
                throw new ArgumentException("expected one node for object element.");
            }

            return s.DeserializeFromNode(c.Nodes[0]);
        }
    }

    class BEREnumElementDescriptor: BERValueElementDescriptor
    {
        protected override BERNode ConstructNode(IBERSerializerContext s, object value)
        {
            // Unboxing to int works only for enums whose underlying type is int.
            return ConstructWrapper(BERNode.CreateSignedInteger((int)value));
        }

        public override object ParseFrom(IBERSerializerContext s, BERNode c)
        {
            c = RemoveWrapper(c);
            // Enum.ToObject turns the stored integer back into the member's enum type.
            return Enum.ToObject(this.Member.Type, c.GetInt32());
        }
    }
}
