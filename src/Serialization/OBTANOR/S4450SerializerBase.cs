/*
 * Converts objects to and from a tagged binary stream, using the descriptors held in Map. Writing
 * emits a varint container tag, then each element's tag and payload, then a zero byte. Default or
 * empty values are left out. Reading reverses this: it reads a container tag, creates the type
 * through its parameterless constructor, and reads element tags until a zero. Each tag is handed
 * to that element's Read delegate. Per-member writers and readers are picked by member type in
 * this order: a custom serializer from SerializerFlagsAttribute, built-in scalars, List<T>
 * collections, then nested classes. The SerializationContext passed through every call is the only
 * shared state.
 */
using Common;
using Serialization.OBTANOR.Exceptions;
using Serialization.OBTANOR.TagMap;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Serialization.OBTANOR
{
  public abstract class S4450SerializerBase : IS4450Serializer
  {
    /// <summary>
    /// Write or read a bare value with no tag; used for the items of value collections, which a
    /// leading count delimits instead of tags.
    /// </summary>
    internal delegate void ValueWrite(SerializationContext context, object value);
    internal delegate object ValueRead(SerializationContext context);

    #region Properties

    public static bool ShowIO
    { get; set; }

    /// <summary>
    /// Tags are positions assigned by this map, so the writing and reading sides need maps built
    /// from the same type set in the same order.
    /// </summary>
    public abstract SerializationTagMap Map
    { get; }

    #endregion

    #region Helper Methods

    /// <summary>
    /// Throws InvalidOperationException when the condition is false.
    /// </summary>
    private static void Check(bool condition, string message)
    {
      if (!condition)
      {
        throw new InvalidOperationException(message);
      }
    }

    /// <summary>
    /// Calls compile only when the VERBOSE symbol is defined; otherwise they are removed along with
    /// their argument evaluation.
    /// </summary>
    [Conditional("VERBOSE")]
    private static void Trace(bool condition, string message)
    {
      if (condition)
      {
        Log.CreateDebug().WithHeader("[{0,-30}] {1}", "SerializerBase", message).Submit();
      }
    }

    /// <summary>
    /// Logs through Log whenever the condition holds, independent of the VERBOSE symbol.
    /// </summary>
    private static void Warning(bool condition, string message)
    {
      if (condition)
      {
        Log.CreateDebug().WithHeader("[{0,-30}] {1}", "SerializerBase", message).Submit();
      }
    }

    #endregion

    #region OBTANOR API

    // serializes an object
    public void SerializeToWriter(BinaryWriter writer, object argument)
    {
      // Both arguments are rejected before a context is opened, so nothing reaches the stream on
      // null input.
      writer = writer ?? throw new ArgumentNullException(nameof(writer));
      argument = argument ?? throw new ArgumentNullException(nameof(argument));

      using (var context = new SerializationContext(Map, writer))
      {
        // The descriptor comes from the runtime type; a type absent from the map's type set makes
        // the map throw InvalidOperationException here.
        Serialize(context, Map.GetDescriptor(argument.GetType()), argument);
      }
    }

    public object DeserializeFromReader(BinaryReader reader)
    {
      using (var context = new SerializationContext(Map, reader))
      {
        // Expects the stream to start with a container tag, as SerializeToWriter writes it.
        return S4450SerializerBase.Deserialize(context);
      }
    }

    #endregion

    #region Element Serialization

    /// <summary>
    /// Only string and Int32 items are supported. BinaryWriter writes strings length-prefixed and
    /// Int32 as a fixed four bytes, not as a varint.
    /// </summary>
    private static ValueWrite TryGetValueWriter(Type valuetype)
    {
      ValueWrite writer
        = (valuetype == typeof(string))
        ? new ValueWrite((c, v) => c.Writer.Write((string)v))
        : (valuetype == typeof(Int32))
        ? new ValueWrite((c, v) => c.Writer.Write((Int32)v))
        : null;

      return writer;
    }
    
    /// <summary>
    /// Checked before the collection branch in GetElementWriter, so string and byte[], which
    /// implement IEnumerable, are written as scalars rather than as collections.
    /// </summary>
    private static ElementWrite TryGetDefaultElementWriter(Type membertype)
    {
      ElementWrite defaultelementwriter
        = (membertype == typeof(string)) ? new ElementWrite(SerializeString)
        : (membertype == typeof(Int32)) ? new ElementWrite(SerializeInt32)
        : (membertype == typeof(Int64)) ? new ElementWrite(SerializeInt64)
        : (membertype == typeof(DateTime)) ? new ElementWrite(SerializeDateTime)
        : (membertype == typeof(decimal)) ? new ElementWrite(SerializeDecimal)
        : (membertype == typeof(bool)) ? new ElementWrite(SerializeBoolean)
        : (membertype == typeof(byte[])) ? new ElementWrite(SerializeBuffer)
        : (membertype == typeof(float)) ? new ElementWrite(SerializeFloat)
        : (membertype == typeof(double)) ? new ElementWrite(SerializeDouble)
        : membertype.IsEnum ? new ElementWrite(SerializeEnum)
        : null;

      return defaultelementwriter;
    }

    private static ElementWrite GetCollectionElementWriter(Element e)
    {
      Type etype;
      try
      {
        etype = e.GetElementType();
      }
      catch (Exception xx)
      {
        // GetElementType throws for anything but List<T>; the error is rewrapped with the member
        // and its declaring type.
        throw new ApplicationException("E5062-06: element type for " + e.Name.Quote() + " in [" + e.Member.DeclaringType.FullName + "] unavailable.", xx);
      }

      var ewriter = S4450SerializerBase.TryGetValueWriter(etype);

      // Items with a value writer (e.g. List<string>) get a count-prefixed value list; class items
      // get tagged objects; other item types, such as long, are rejected.
      var collectionwriter
        = ewriter != null 
        ? new ElementWrite((c, _e, v) => SerializeValueCollection(c, _e, v, ewriter))
        : etype.IsClass
        ? new ElementWrite(SerializeObjectCollection)
        : throw new NotSupportedException("E4452-05: serializer collection element-type [" 
                                          + etype.FullName + "] was not supported.");

      return collectionwriter;
    }

    /// <summary>
    /// Runs lazily from Element.Write, so an unsupported member type throws on its first
    /// serialization, not when the map is built.
    /// </summary>
    internal static ElementWrite GetElementWriter(Element e)
    {
      var attr = GetElementAttributes(e);
      var stype = attr.Serializer;
      var defaultelementwriter = stype != null
        ? new ElementWrite((c, elt, v) => SerializeCustom(c, elt, v, stype))
        : TryGetDefaultElementWriter(e.Member.Type);

      // Precedence: custom serializer, then built-in scalar, then IEnumerable, then any class;
      // value types outside the scalar list throw NotSupportedException.
      var elementwriter = defaultelementwriter != null
        ? defaultelementwriter
        : typeof(IEnumerable).IsAssignableFrom(e.Member.Type)
        ? S4450SerializerBase.GetCollectionElementWriter(e)
        : e.Member.Type.IsClass
        ? new ElementWrite(SerializeObject)
        : throw new NotSupportedException("E4450-06: serialization member-type [" 
                                          + e.Member.Type.FullName + "] was not supported.");

      return elementwriter;
    }

    #endregion

    #region Element Deserialization

    /// <summary>
    /// Mirror of TryGetValueWriter; it must read the same types with the same encodings for value
    /// collections to round-trip.
    /// </summary>
    internal static ValueRead TryGetValueReader(Type valuetype)
    {
      var reader
        = valuetype == typeof(string) ? new ValueRead(c => c.Reader.ReadString())
        : valuetype == typeof(int) ? new ValueRead(c => c.Reader.ReadInt32())
        : null;

      return reader;
    }

    /// <summary>
    /// Must stay in step with TryGetDefaultElementWriter, so each type is read in the encoding it
    /// was written with.
    /// </summary>
    internal static ElementRead TryGetDefaultElementReader(Type membertype)
    {
      var elementreader
        = (membertype == typeof(string)) ? new ElementRead(DeserializeString)
        : (membertype == typeof(int)) ? new ElementRead(DeserializeInt32)
        : (membertype == typeof(long)) ? new ElementRead(DeserializeInt64)
        : (membertype == typeof(bool)) ? new ElementRead(DeserializeBoolean)
        : (membertype == typeof(byte[])) ? new ElementRead(DeserializeBuffer)
        : (membertype == typeof(DateTime)) ? new ElementRead(DeserializeDateTime)
        : (membertype == typeof(decimal)) ? new ElementRead(DeserializeDecimal)
        : (membertype == typeof(float)) ? new ElementRead(DeserializeFloat)
        : (membertype == typeof(double)) ? new ElementRead(DeserializeDouble)
        : membertype.IsEnum ? new ElementRead(DeserializeEnum)
        : null;

      return elementreader;
    }

    /// <summary>
    /// Unlike the writer side, a failure in GetElementType propagates here without being rewrapped.
    /// </summary>
    internal static ElementRead GetCollectionElementReader(Element e)
    {
      var et = e.GetElementType();

      var valuereader = TryGetValueReader(et);

      var collectionreader 
        = valuereader != null 
        ? new ElementRead((s, _e) => DeserializeValueCollection(s, _e, valuereader))
        : et.IsClass
        ? new ElementRead(DeserializeObjectCollection)
        : throw new NotSupportedException("E4567-13: serializer collection element-type [" 
                                          + et.FullName + "] was not supported.");
      return collectionreader;
    }

    /// <summary>
    /// Same precedence as GetElementWriter; runs lazily from Element.Read.
    /// </summary>
    internal static ElementRead GetElementReader(Element e)
    {
      var attr = GetElementAttributes(e);
      var stype = attr.Serializer;
      var defaultelementreader = stype != null 
        ? new ElementRead((c, elt) => DeserializeCustom(c, elt, stype)) 
        : TryGetDefaultElementReader(e.Member.Type);

      var elementreader = defaultelementreader != null
        ? defaultelementreader
        : typeof(IEnumerable).IsAssignableFrom(e.Member.Type)
        ? GetCollectionElementReader(e)
        : e.Member.Type.IsClass
        ? new ElementRead(DeserializeObject)
        : throw new NotSupportedException("E4450-19: serializer member-type [" 
                                          + e.Member.Type.FullName + "] was not supported.");

      return elementreader;
    }

    #endregion

    #region Serialization

    private static SerializerFlagsAttribute GetElementAttributes(Element e)
    {
      // Uses the first SerializerFlagsAttribute declared directly on the member; a member without
      // one gets a default attribute with no custom serializer.
      var defaultattributes
          = (e.Member.Info.GetCustomAttributes(typeof(SerializerFlagsAttribute), false).FirstOrDefault() 
                        as SerializerFlagsAttribute)
          ?? new SerializerFlagsAttribute();

      return defaultattributes;
    }


    /// <summary>
    /// The layout is container tag, tagged elements, then a zero terminator. Element tags start at
    /// 1, so the reader can take a zero as the end.
    /// </summary>
    private static void Serialize(SerializationContext context, Descriptor descriptor, object argument)
    {
      var writer = context.Writer;

      // (1) write TAG.
      SerializeTag(writer, descriptor.Tag);

      // (2) write attributes.
      foreach (var element in descriptor.Elements)
      {
        // The reader finds each element by its tag, so the order in which elements are written
        // does not affect reading.
        var value = element.Member.GetValue(argument);

        element.Write.Invoke(context, element, value);
      }

      // (3) write terminator.
      writer.Write((byte)0x0);
    }

    /// <summary>
    /// Container and element tags are both positive, which keeps zero free as the terminator.
    /// </summary>
    private static void SerializeTag(BinaryWriter writer, int tag)
    {
      // Rejects zero and negative tags with InvalidOperationException before anything is written.
      Check(0 < tag, "E4450-10: invalid tag.");

      writer.WriteVarInt32(tag);
    }

    private static void SerializeString(SerializationContext context, Element element, object value)
    {
      var writer = context.Writer;

      // Null, empty and whitespace-only strings are skipped; others are trimmed, e.g. "  ab " is
      // stored as "ab".
      if (value is string argument && NormalizeString(argument) is string norm)
      {
        SerializeTag(writer, element.Tag);
        writer.Write(norm);
      }
      else if (!element.Optional)
      {
        ThrowElementRequired(context, element);
      }
    }

    /// <summary>
    /// Values are taken as Int32 through Convert.ToInt32; a zero value is omitted entirely.
    /// </summary>
    private static void SerializeEnum(SerializationContext context, Element element, object value)
    {
      int ii = Convert.ToInt32(value);
      var writer = context.Writer;
      if (ii != 0)
      {
        SerializeTag(writer, element.Tag);
        writer.WriteVarInt32(ii);
      }
    }

    private static void SerializeInt32(SerializationContext context, Element element, object value)
    {
      var writer = context.Writer;
      if (value is int argument)
      {
        // Zero is not written, so a missing int element reads back as the field's constructed
        // value.
        if (argument != 0)
        {
          SerializeTag(writer, element.Tag);
          writer.WriteVarInt32(argument);
        }
        else if (!element.Optional)
        {
          ThrowElementRequired(context, element);
        }
      }
      else throw new ArgumentException("E4450-07: serializer expected 'int' argument.");
    }

    private static void SerializeBoolean(SerializationContext context, Element element, object value)
    {
      var writer = context.Writer;
      if (value is bool argument)
      {
        // Only true is written, as byte 1; false is omitted and left at the default on reading.
        if (argument)
        {
          SerializeTag(writer, element.Tag);
          writer.Write((byte)(argument ? 1 : 0));
        }
      }
      else throw new ArgumentException("E4451-09: serializer expected 'bool' argument.");
    }

    private static void SerializeBuffer(SerializationContext context, Element element, object argument)
    {
      var writer = context.Writer;
      // Only null or byte[] is accepted. A non-null empty array is still written, while null is
      // skipped unless the element is required.
      var bin 
        = (argument is byte[] buffer) ? buffer 
        : (argument == null) ? null 
        : throw new ArgumentException("E4450-08: serializer expected buffer argument.");

      if (bin != null)
      {
        SerializeTag(writer, element.Tag);
        writer.WriteVarBuffer(bin);
      }
      else if (!element.Optional) throw new DataElementRequiredException(
        "E4266-21: element " + element.Member.Name.Quote() + " required.");
    }

    #region Numeric Serialization

    /// <summary>
    /// Zero is omitted; other values are written as a varint through WriteVarInt64.
    /// </summary>
    private static void SerializeInt64(SerializationContext context, Element element, object value)
    {
      var writer = context.Writer;
      if (value is long argument)
      {
        if (argument != 0)
        {
          SerializeTag(writer, element.Tag);
          writer.WriteVarInt64(argument);
        }
      }
      else throw new ArgumentException("E4450-07: serializer expected long argument.");
    }

    /// <summary>
    /// Only the 8-byte Ticks value is written, not the Kind; DeserializeDateTime returns it as Utc.
    /// default(DateTime) is omitted.
    /// </summary>
    private static void SerializeDateTime(SerializationContext context, Element element, object argument)
    {
      var writer = context.Writer;
      if (argument is DateTime value)
      {
        if (default(DateTime) != value)
        {
          SerializeTag(writer, element.Tag);
          writer.Write(value.Ticks);
        }
      }
      else throw new DataElementTypeException("E4451-08: serializer expected DateTime argument.");
    }

    /// <summary>
    /// BinaryWriter writes a decimal as 16 bytes; zero is omitted.
    /// </summary>
    private static void SerializeDecimal(SerializationContext context, Element element, object argument)
    {
      var writer = context.Writer;
      if (argument is decimal value)
      {
        if (decimal.Zero != value)
        {
          SerializeTag(writer, element.Tag);
          writer.Write(value);
        }
      }
      else throw new DataElementTypeException("E4451-08: serializer expected DateTime argument.");
    }

    /// <summary>
    /// -0.0f compares equal to 0.0f, so negative zero is omitted too; NaN is written.
    /// </summary>
    private static void SerializeFloat(SerializationContext context, Element element, object argument)
    {
      var writer = context.Writer;
      if (argument is float value)
      {
        if (0.0f != value)
        {
          SerializeTag(writer, element.Tag);
          writer.Write(value);
        }
      }
      else throw new DataElementTypeException("E4567-04: serializer expected float argument.");
    }

    /// <summary>
    /// As with float, both zero signs are omitted and the rest are written as 8 bytes.
    /// </summary>
    private static void SerializeDouble(SerializationContext context, Element element, object argument)
    {
      var writer = context.Writer;
      if (argument is double value)
      {
        if (0.0d != value)
        {
          SerializeTag(writer, element.Tag);
          writer.Write(value);
        }
      }
      else throw new DataElementTypeException("E4567-05: serializer expected double argument.");
    }

    #endregion

    /// <summary>
    /// The element tag is followed by a full Serialize of the runtime type, which adds its own
    /// container tag. A subclass instance therefore keeps its type, provided that type is in the
    /// type set.
    /// </summary>
    private static void SerializeObject(SerializationContext context, Element element, object member)
    {
      var writer = context.Writer;
      if (member != null)
      {
        SerializeTag(writer, element.Tag);
        var d = context.Map.GetDescriptor(member.GetType());
        Serialize(context, d, member);
      }
      else if (!element.Optional)
      {
        throw new DataElementRequiredException("E4450-09: CUBE element " + element.Member.Name.Quote()
          + " required.");
      }
    }

    private static void SerializeObjectCollection(SerializationContext context, Element element, object container)
    {
      // The tag is written even for a null collection; the trailing zero then makes it read back
      // as null.
      SerializeTag(context.Writer, element.Tag);

      if (container is IEnumerable enumerable)
      {
        foreach (var member in enumerable)
        {
          var type = member.GetType();
          
          var descriptor = context.Map.GetDescriptor(type);
          
          Serialize(context, descriptor, member);
        }
      }
      else if (container == null)
      {
        if (!element.Optional)
        {
          ThrowElementRequired(context, element);
        }
      }
      else throw new DataElementTypeException("E4451-10: expected enumerable datatype.");

      // Ends the object list; each item already closed its own fields with a zero, so this zero
      // arrives where the reader expects a container tag.
      context.Writer.Write((byte)0);
    }

    private static void SerializeValueCollection(SerializationContext context, 
                                                 Element element, 
                                                 object container, 
                                                 ValueWrite writer)
    {
      object[] caller = null;

      if (container is IEnumerable enumerable)
      {
        // The items are copied to an array first, so the count is known before any item is
        // written.
        caller = enumerable.Cast<object>().ToArray();
      }
      else if (container != null)
      {
        throw new DataElementTypeException("E4567-12: expected enumerable datatype.");
      }

      // A null collection is written as a count of zero.
      caller = caller ?? new object[0];

      SerializeTag(context.Writer, element.Tag);

      context.Writer.WriteVarInt32(caller.Length);

      foreach (var member in caller)
      {
        writer.Invoke(context, member);
      }
    }

    #endregion

    #region Deserialization

    /// <summary>
    /// Reads a container tag and builds the object it names; the tag map throws InvalidTagException
    /// for unknown tags.
    /// </summary>
    protected static object Deserialize(SerializationContext context)
    {
      var reader = context.Reader;

      var tag = DeserializeTag(reader);
      var d = context.Map.GetDescriptor(tag);
      if (d == null)
      {
        Warning(true, "M4451-14: RC <" + tag.ToString("D3") + "> not found.");
        throw new InvalidTagException("E4451-15: member tag " + tag.ToString() + " ");
      }

      var result = DeserializeObject(context, d);

      return result;
    }

    private static object DeserializeObject(SerializationContext context, Descriptor d)
    {
      var reader = context.Reader;

      // Needs a public parameterless constructor. Members absent from the stream keep the values
      // that constructor gave them.
      var arg = Activator.CreateInstance(d.ContainerType);
      int tag;
      // Reads element tags until the zero terminator; each tag selects the element whose Read
      // consumes its payload.
      while (0 != (tag = DeserializeTag(reader)))
      {
        if (d.Map.TryGetValue(value: out var m, key: tag))
        {
          var value = m.Read.Invoke(context, m);
          m.Member.SetValue(arg, value);
        }
        else throw new InvalidTagException("E4450-18: serializer container [" + d.ContainerType.Name + "] member " 
                                                                              + tag + " not defined.");
      }

      return arg;
    }

    private static int DeserializeTag(BinaryReader reader)
    {
      var tt = reader.ReadVarInt32();

      return tt;
    }

    /// <summary>
    /// The element tag is already consumed by the calling loop; the next tag names the container
    /// type, so a subclass is restored as written.
    /// </summary>
    private static object DeserializeObject(SerializationContext context, Element element)
    {
      var tt = DeserializeTag(context.Reader);
      var d = context.Map.GetDescriptor(tt);
      return DeserializeObject(context, d);
    }

    private static object DeserializeObjectCollection(SerializationContext context, Element element)
    {
      IList result = null;
      var etype = element.GetElementType();
      var ltype = typeof(List<>).MakeGenericType(etype);

      int tag;
      while (0 != (tag = DeserializeTag(context.Reader)))
      {
        // The list is created only when a first item arrives, so a written empty or null
        // collection reads back as null.
        result = result ?? (IList)Activator.CreateInstance(ltype);
        var d = context.Map.GetDescriptor(tag);
        result.Add(DeserializeObject(context, d));
      }

      return result;
    }

    private static object DeserializeValueCollection(SerializationContext context, 
                                                     Element element, ValueRead valuereader)
    {
      IList result = null;
      var etype = element.GetElementType();
      var ltype = typeof(List<>).MakeGenericType(etype);

      // Count-prefixed rather than terminated. A count of 3 runs the loop three times; zero or a
      // negative count leaves the result null.
      var count = context.Reader.ReadVarInt32();

      while (0 < count--)
      {
        result = result ?? (IList)Activator.CreateInstance(ltype);
        result.Add(valuereader(context));
      }

      return result;
    }

    #endregion

    #region Data Element Readers

    private static object DeserializeBuffer(SerializationContext context, Element element)
    {
      return context.Reader.ReadVarBuffer();
    }

    #region Enumeration Deserialization

    /// <summary>
    /// Returns the raw int, not an instance of the enum type.
    /// </summary>
    private static object DeserializeEnum(SerializationContext context, Element element)
    {
      var ii = context.Reader.ReadVarInt32();
      return ii;
    }

    #endregion

    #region Numeric Deserialization

    private static object DeserializeInt64(SerializationContext context, Element element)
    {
      return context.Reader.ReadVarInt64();
    }

    private static object DeserializeDateTime(SerializationContext context, Element element)
    {
      var tt = context.Reader.ReadInt64();
      // Ticks are fixed 8 bytes, matching SerializeDateTime; the Kind is always set to Utc.
      var result = new DateTime(tt, DateTimeKind.Utc);
      return result;
    }

    private static object DeserializeInt32(SerializationContext context, Element element)
    {
      return context.Reader.ReadVarInt32();
    }

    /// <summary>
    /// Any non-zero byte reads as true.
    /// </summary>
    private static object DeserializeBoolean(SerializationContext context, Element element)
    {
      return context.Reader.ReadByte() != 0 ? true : false;
    }

    private static object DeserializeString(SerializationContext context, Element element)
    {
      return context.Reader.ReadString();
    }

    private static object DeserializeDecimal(SerializationContext context, Element element)
    {
      return context.Reader.ReadDecimal();
    }

    private static object DeserializeFloat(SerializationContext context, Element element)
    {
      return context.Reader.ReadSingle();
    }

    private static object DeserializeDouble(SerializationContext context, Element element)
    {
      return context.Reader.ReadDouble();
    }

    #endregion

    #endregion

    #region Custom Serializers

    private static IBinarySerializerMethod GetCustomSerializer(Type stype)
    {
      // A new instance is created on every call. The type needs a parameterless constructor and
      // must implement IBinarySerializerMethod, or the cast throws.
      var serializer = (IBinarySerializerMethod)Activator.CreateInstance(stype);

      return serializer;
    }

    private static void SerializeCustom(SerializationContext c, Element elt, object v, Type stype)
    {
      // The tag is written even for a null value, since the custom serializer decides how to
      // encode it.
      SerializeTag(c.Writer, elt.Tag);
      var custom = GetCustomSerializer(stype);
      custom.Serialize(c, elt, v);
    }

    /// <summary>
    /// Reads no tag, because DeserializeObject's loop has already consumed it.
    /// </summary>
    private static object DeserializeCustom(SerializationContext c, Element elt, Type stype)
    {
      var custom = GetCustomSerializer(stype);
      return custom.Deserialize(c, elt);
    }

    #endregion

    #region Support

    private static string NormalizeString(string argument)
    {
      // Returns null for blank input so callers can skip the element.
      return string.IsNullOrWhiteSpace(argument) ? null : argument.Trim();
    }

    private static void ThrowElementRequired(SerializationContext context, Element element)
    {
      throw new DataElementRequiredException("E4451-10: element " + element.Name.Quote() + " required.");
    }

    #endregion
  }
}
