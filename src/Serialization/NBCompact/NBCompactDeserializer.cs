/*
 * Reads a stream of tagged items, each starting with a variable-length integer id. Id 1 is a table
 * of 32-byte digests and id 2 a table of strings; both are appended to lists. Any other id is
 * looked up in the type map, and an instance is created whose public instance fields are read in
 * order. Records refer to digests and strings by index, which TranslateDigest and TranslateString
 * resolve against the tables read so far. Load reads to the end and collects every record; Read
 * returns one record at a time; both share the same tables.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Common;

namespace Serialization.NBCompact
{
    public class NBCompactDeserializer
    {
        /// <summary>
        /// Tables are only appended, so indices run across several table records: after a 3-digest
        /// table and then a 2-digest one, the indices are 0 to 4.
        /// </summary>
        private readonly List<byte[]> _dmap;
        private readonly List<string> _smap;
        private readonly IReadOnlyDictionary<long,Type> _typemap;
        private readonly List<Object> _records;
        
        private Stream _input;
        
        private Stream Input => _input;

        public NBCompactDeserializer(IReadOnlyDictionary<long,Type> typemap, Stream input)
        {
            _dmap = new List<byte[]>();
            _smap = new List<string>();
            _typemap = typemap;
            _records = new List<object>();
            _input = input;
        }

        public object Read()
        {
            // Uses Position and Length, so the input must be a seekable stream; at its end Read
            // returns null.
            if (this.Input.Position >= this.Input.Length)
                return null;

            // Tables met before the next record are loaded on the way, and the method returns at
            // that record.
            return this.LoadCurrent();
        }

        public IEnumerable<object> Load()
        {
            while(this.Input.Position < this.Input.Length )
            {
                var ident = this.Input.ReadVarInteger();
                if(ident == 0x1)
                {
                    this.LoadDigestTable();
                }
                else if(ident == 0x2)
                {
                    this.LoadStringTable();
                }
                else if(this._typemap.TryGetValue(ident,out var type))
                {
                    this._records.Add(this.LoadRecord(type));
                }
                else
                {
                    throw new ArgumentException("Error E2049-03: unexpected syntax-identifier 0x" + ident.ToString("X") + ", content malformed.");
                }

            }
            // Returns the internal list: calling Load again appends to it, and records returned by
            // Read are not added to it.
            return this._records;
        }

        public byte[] TranslateDigest(int index)
        {
            // An index beyond the tables loaded so far throws ArgumentOutOfRangeException from the
            // list indexer.
            return this._dmap[index];
        }

        public string TranslateString(int index)
        {
            return this._smap[index];
        }

        private object LoadCurrent()
        {
            while(true)
            {
                if (this.Input.Position >= this.Input.Length)
                    return null;
                var ident = this.Input.ReadVarInteger();
                if(ident == 0x1)
                {
                    this.LoadDigestTable();
                }
                else if(ident == 0x2)
                {
                    this.LoadStringTable();
                }
                else if(this._typemap.TryGetValue(ident,out var type))
                {
                    return this.LoadRecord(type);
                }
                else
                {
                    throw new ArgumentException("E2049-04: NB: unexpected syntax-identifier 0x" + ident.ToString("X") + ", content malformed.");
                }
            }
        }

        private object LoadRecord(Type type)
        {
            // The record type needs a public parameterless constructor for
            // Activator.CreateInstance.
            var instance = Activator.CreateInstance(type);
            // Fields are read in the order GetFields returns them, which has to match the order
            // the writer used for the same type.
            foreach( var field in type.GetFields(BindingFlags.Instance|BindingFlags.Public) )
            {
                this.ReadField(instance,field);
            }
            return instance;
        }

        private void ReadField(object r,FieldInfo field)
        {
            Type fieldtype = field.FieldType;
            object value;

            // Only int, long, byte[] and string fields are supported; any other field type throws
            // NotSupportedException.
            if( fieldtype == typeof(int) )
            {
                value = (int)this.Input.ReadVarInteger();
            }
            else if( fieldtype == typeof(long) )
            {
                value = this.Input.ReadVarInteger();
            }
            else if( fieldtype == typeof(byte[]) )
            {
                value = this.Input.ReadVarBuffer();
            }
            else if( fieldtype == typeof(string) )
            {
                value = this.Input.ReadString();
            }
            else
            {
                throw new NotSupportedException("Error E2049-05: field type " + fieldtype.Name.SQLIDQuote() + " is not supported.");
            }
            field.SetValue(r,value);
        }



        private void LoadStringTable()
        {
            var data = new MemoryStream(this.Input.ReadVarBuffer());

            // Strings are stored back to back and read until the table buffer is used up.
            while( data.Position < data.Length )
            {
                this._smap.Add(data.ReadString());
            }
        }

        private void LoadDigestTable()
        {
            var data = new MemoryStream(this.Input.ReadVarBuffer());
            // The buffer is cut into fixed 32-byte slices, so a 96-byte table adds three digests.
            for( long index=0,length=data.Length; index<length; index+=32 )
            {
                this._dmap.Add(data.ReadBuffer(32));
            }
        }
    }
}
