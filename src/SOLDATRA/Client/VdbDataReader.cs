/*
 * Walks an engine result's sequence of record sets as an ADO.NET IDataReader. Iteration starts
 * lazily: the first call that needs data takes an enumerator over the sets and moves it to the
 * first one, so Read works without a prior NextResult. Within a set, records come from a second
 * enumerator that is created on the first Read and dropped by NextResult. Typed getters pass the
 * current value through one check that allows only the exact type or an Int32-to-Int64 widening.
 */
using SOLDATRA.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using SOLDATRA.Records;
using SOLDATRA.Exceptions;
using System.Numerics;
using SOLDATRA.Diagnostics;
using SOLDATRA.LogicalSchema;
using SOLDATRA.PhysicalSchema;

namespace SOLDATRA.Client
{
    internal class VdbDataReader : IDataReader
    {
        /// <summary>
        /// Enumerator over the record sets; it is null until iteration starts, and also when the
        /// result has no sets.
        /// </summary>
        private IEnumerator<RecordSet> _itset = null;
        private IEnumerator<Record> _itrecord = null;
        private IEnumerable<RecordSet> _rset = null;
        private bool _wasstarted = false;
        /// <summary>
        /// Set once NextResult runs past the last set; unlike IsClosed, it does not mean Close was
        /// called.
        /// </summary>
        private bool _closed = false;

        public VdbDataReader(IDataEngineResult result)
        {
            _rset = result.RecordSets;
        }

        // IDataReader 

        public int Depth => 0;

        public bool IsClosed { get; private set; }

        public int RecordsAffected
        {
            get
            {
                int value = -1;
                if (!IsClosed)
                {
                    InitializeResultIterator();
                    // Reports the current set's Count, for example 3 for a set of three records,
                    // or -1 when the reader is closed or there is no set.
                    value = _itset?.Current?.Count ?? value;
                }
                return value;
            }
        }

        public DataTable GetSchemaTable()
        {
            if (_itset.Current != null)
            {
                return new VdbSchemaTable(_itset.Current);
            }
            else
            {
                throw new Exception("no current recordset.");
            }
        }

        public bool NextResult()
        {
            InitializeResultIterator();
            // Dropping the record enumerator makes the next Read start on the new set's first
            // record.
            _itrecord = null;
            bool moved;
            if (!_closed)
            {
                if (_itset?.MoveNext() ?? false)
                {
                    moved = true;
                }
                else
                {
                    // Once the sets are exhausted, every later call returns false without touching
                    // the enumerator.
                    _closed = true;
                    moved = false;
                }
            }
            else
            {
                moved = false;
            }
            return moved;
        }

        public bool Read()
        {
            InitializeResultIterator();
            bool moved;
            // Returns false when there is no current set, which covers a result with no record
            // sets at all.
            if (_itset?.Current == null)
            {
                moved = false;
            }
            else
            {
                InitializeRecordIterator();
                moved = _itrecord.MoveNext();
            }
            return moved;
        }
        
        public void Close()
        {
            // Releases the references and marks the reader closed; after this FieldCount reports
            // 0.
            _itset = null;
            _itrecord = null;
            _rset = null;
            IsClosed = true;
        }

        // IDataRecord

        public int FieldCount
        {
            get
            {
                if (!IsClosed)
                {
                    InitializeResultIterator();
                }
                return CurrentSet?.FieldCount ?? 0;
            }
        }

        private RecordSet CurrentSet => _itset?.Current;
        
        public string GetName(int i)
        {
            return _itset.Current.Layout.Fields[i].Name;
        }

        public int GetOrdinal(string name)
        {
            throw new NotImplementedException();
        }

        public Type GetFieldType(int i)
        {
            return _itset.Current.Layout.Fields[i].DataType.GetRuntimeType();
        }

        public bool GetBoolean(int i) 
        {
            throw new NotImplementedException();
        }
        
        public byte GetByte(int i)
        {
            throw new NotImplementedException();
        }

        public long GetBytes(int i, long fieldOffset, byte[] buffer, int bufferoffset, int length)
        {
            int ip = (int)fieldOffset;
            byte[] bytes = ValidateRecordValue<byte[]>(i);
            // As ADO.NET expects, a null buffer asks for the value's total length.
            if (buffer == null)
                return bytes.Length;
            // Copies at most length bytes from the offset: a 10-byte value read at offset 4 with
            // length 100 copies 6 and returns 6. An offset past the end gives a negative count,
            // which Array.Copy rejects with ArgumentOutOfRangeException.
            int cb = bytes.Length - ip;
            if (cb > length)
                cb = length;
            Array.Copy(bytes, ip, buffer, bufferoffset, cb);
            return cb;
        }
        
        public char GetChar(int i)
        {
            throw new NotImplementedException();
        }

        public long GetChars(int i, long fieldoffset, char[] buffer, int bufferoffset, int length)
        {
            throw new NotImplementedException();
        }

        public IDataReader GetData(int i)
        {
            throw new NotImplementedException();
        }

        public string GetDataTypeName(int i)
        {
            throw new NotImplementedException();
        }

        public DateTime GetDateTime(int i)
        {
            return ValidateRecordValue<DateTime>(i);
        }

        public decimal GetDecimal(int i)
        {
            throw new NotImplementedException();
        }

        public double GetDouble(int i)
        {
            return ValidateRecordValue<Double>(i);
        }

        public float GetFloat(int i)
        {
            throw new NotImplementedException();
        }

        public Guid GetGuid(int i)
        {
            throw new NotImplementedException();
        }

        public short GetInt16(int i)
        {
            throw new NotImplementedException();
        }

        public int GetInt32(int i)
        {
            return ValidateRecordValue<Int32>(i);
        }

        public long GetInt64(int i)
        {
            return ValidateRecordValue<Int64>(i);
        }

        public string GetString(int i)
        {
            return ValidateRecordValue<String>(i);
        }

        public object GetValue(int i)
        {
            ValidateRecordField(i);
            // Values come back raw, so a NULL field is null rather than DBNull.Value, and IsDBNull
            // tests for that null.
            return _itrecord.Current[i];
        }

        public int GetValues(object[] values)
        {
            if (_itrecord == null || _itrecord.Current == null)
            {
                throw new Exception("no current record.");
            }
            // Copies as many values as both the array and the set allow: a 2-slot array on a
            // 5-field set gets the first 2 values and returns 2.
            int count = Math.Min(values.Length, _itset.Current.FieldCount);
            for (int i = 0; i < count; ++i)
            {
                values[i] = _itrecord.Current[i];
            }
            return count;
        }

        public bool IsDBNull(int i)
        {
            ValidateRecordField(i);
            return _itrecord.Current[i] == null;
        }

        public object this[string name] => throw new NotImplementedException();
                
        public object this[int i] => throw new NotImplementedException();

        //
        // IDataReader, IDataRecord
        //

        public void Dispose()
        {
            Close();
        }

        //
        // Private
        //

        private void InitializeResultIterator()
        {
            // The set enumerator is taken only once per reader; later calls, and calls after the
            // sets are exhausted, do nothing.
            if (!_closed)
            {
                if (!_wasstarted)
                {
                    _wasstarted = true;
                    _itset = _rset.GetEnumerator();
                    if (!_itset.MoveNext())
                    {
                        // An empty sequence leaves no current set, so Read returns false and
                        // FieldCount returns 0.
                        _itset = null;
                    }
                }
            }
        }

        private void InitializeRecordIterator()
        {
            // Created once per set, because NextResult resets it to null.
            if (_itrecord == null)
            {
                _itrecord = _itset.Current.GetEnumerator();
            }
        }

        private T ValidateRecordValue<T>(int i)
        {
            ValidateRecordField(i);
            object value = _itrecord.Current[i];
            // A NULL field can't be returned as a typed value, so the typed getters throw; callers
            // test IsDBNull first.
            if (value == null)
            {
                throw new RecordFieldNullException("E2151-27: record value NULL cannot be converted into [" + typeof(T).Name + "].");
            }
            if (value is T t)
            {
                return t;
            }
            // Unboxing needs the exact type, so a widened value is rebuilt before the cast:
            // GetInt64 on a field holding int 5 gets a boxed long 5.
            if (TryPromoteValue(typeof(T), ref value))
            {
                return (T)value;
            }
            // Any other mismatch, such as GetInt32 on a long value, ends here.
            throw new IncompatibleDataTypeException(typeof(T), value.GetType());
        }

        private bool TryPromoteValue(Type type, ref object value)
        {
            bool t = false;
            if (type == typeof(Int64))
            {
                if (value is int v)
                {
                    value = (Int64)v;
                    t = true;
                }
            }
            
            return t;
        }

        private void ValidateRecordField(int i)
        {
            if (_itrecord == null || _itrecord.Current == null)
            {
                throw new ClientException(DB_STATUS.E_DATA_RECORD_NONE, "no current record.", null);
            }
            // Indexes at or above the current set's FieldCount are rejected before the record is
            // indexed.
            if (!(i < _itset.Current.FieldCount))
            {
                throw new ClientException(DB_STATUS.E_DATA_FIELD_INDEX_INVALID, "bad field index.", null);
            }
        }
        
    }
}
