/*
 * Writes NBCompact records: each record is its Tag as a variable-length integer followed by its
 * public instance fields. Strings and 32-byte digests can be interned with TranslateString and
 * TranslateDigest. These return stable indices and buffer each new value once. WriteTables then
 * writes the buffered values as a digest table (tag 1) and a string table (tag 2), the ids the
 * deserializer handles itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Common;

namespace Serialization.NBCompact
{
    public class NBCompactSerializer
    {
        private readonly Stream _s;
        
        private readonly MemoryStream _digests;
        private readonly MemoryStream _names;
        
        /// <summary>
        /// Digest keys are compared through ByteArrayComparer rather than by array reference.
        /// </summary>
        private readonly Dictionary<byte[],int> _dmap;
        private readonly Dictionary<string,int> _smap;

        public NBCompactSerializer(Stream s)
        {
            this._s = s;
            this._digests = new MemoryStream();
            this._names = new MemoryStream();
            this._dmap = new Dictionary<byte[], int>(new ByteArrayComparer());
            this._smap = new Dictionary<string, int>();
        }

        public void WriteRecord(NBCompactRecord record)
        {
            this._s.WriteVarInteger(record.Tag);

            foreach(var field in record.GetType().GetFields(BindingFlags.Instance|BindingFlags.Public))
            {
                this.WriteField(record,field);
            }
        }

        public int TranslateString(string value)
        {
            if(!this._smap.TryGetValue(value,out var mapped))
            {
                // The new index is the count before adding: the first string gets 0 and the second
                // 1, and a repeated string returns its index without being written again.
                mapped = this._smap.Count;
                this._smap.Add(value,mapped);
                this._names.WriteString(value);
            }
            return mapped;
        }

        public int TranslateDigest(byte[] digest)
        {
            // Only 32-byte digests are accepted, which matches the reader cutting digest tables
            // into 32-byte slices.
            if(digest.Length!=32)
            {
                throw new ArgumentException($"[{this}] digest size mismatch.");
            }

            if(!this._dmap.TryGetValue(digest,out var mapped))
            {
                mapped = this._dmap.Count;
                this._dmap.Add(digest,mapped);
                this._digests.Write(digest);
            }
            return mapped;
        }

        public void WriteTables()
        {
            // Both tables are written on every call, even when a buffer is empty.
            this.WriteRecord(new NBCompactDigestTable()
            {
                Data = this._digests.ToArray()
            });

            this.WriteRecord(new NBCompactStringTable()
            {
                Data = this._names.ToArray()
            });

            // Only the buffers are cleared, not the index maps. After three digests and one call,
            // the next new digest gets index 3 and the next table holds just that one entry,
            // matching the reader's appending lists.
            this._digests.SetLength(0);
            this._names.SetLength(0);
        }

        private void WriteField(NBCompactRecord record,FieldInfo field)
        {
            var fieldtype = field.FieldType;
            object value = field.GetValue(record);
            // There is no encoding for null, so a null field of any type is rejected before
            // anything is written for it.
            if( value == null )
            {
                throw new ArgumentException($"E2048-14: NB compact serializer does not support null-values, field {field.Name.SQLIDQuote()} in {field.DeclaringType.Name.SQLIDQuote()}.");
            }
            // The supported field types match those handled by NBCompactDeserializer.ReadField.
            if( fieldtype == typeof(int) )
            {
                this._s.WriteVarInteger((int)value);
            }
            else if( fieldtype == typeof(long) )
            {
                this._s.WriteVarInteger((long)value);
            }
            else if( fieldtype == typeof(string) )
            {
                this._s.WriteString((string)value);
            }
            else if( fieldtype == typeof(byte[]) )
            {
                this._s.WriteVarBuffer((byte[])value);
            }
            else
            {
                throw new System.NotSupportedException($"E2292-12: NB compact serializer does not support [{fieldtype.Name}].");
            }
        }
       
    }
}
