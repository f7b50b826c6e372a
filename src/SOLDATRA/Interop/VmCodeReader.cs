using SOLDATRA.DataTypes.Abstract;
using SOLDATRA.Factory;
using SOLDATRA.LogicalSchema;
using SOLDATRA.Op;
using SOLDATRA.PhysicalSchema;
using SOLDATRA.Records;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SOLDATRA.Interop
{
	/// <summary>
	/// Stateful decoder for the library's result stream; input may arrive in chunks, and the state
	/// carries over between Decode calls.
	/// </summary>
	public class VmCodeReader : IDisposable
	{
		protected IReadOnlyList<RecordSet> Results => _results;

		private List<RecordSet> _results = new List<RecordSet>();

		public bool Verbose = true;
		public bool ShowLayout = false;
		public bool ShowCount = false;
		public bool ShowData = false;
		public bool ShowCall;
		public VmCodeReader() { _databuffer = new Lazy<MemoryStream>(() => new MemoryStream()); }

		private IRecordLayout _layout;
		private RecordSet _currentset;
		private ContentState _cstate;
		private uint _iw0;
		private int _flags;
		private OpcodeClass _cls;
		private InstructionCode _inscode;
		private int _varemaining;
		private bool _continued;
		private Lazy<MemoryStream> _databuffer;
		private MemoryStream DataBuffer => _databuffer.Value;
		private MemoryStream _schemabuffer;
		private int _schemaeof;
		private string _warning;

		public bool ShowInstructions { get; set; }

		protected virtual string TracePrefix => $"[{GetType().Name}] ";
		protected void TraceDown(string format, params object[] args)
		{
			Common.Log.Debug($"{TracePrefix}{format}", args);
		}
		protected virtual void Trace(string format, params object[] args)
		{
			if (Verbose) TraceDown(format, args);
		}
		protected void TraceIns(string format, params object[] args)
		{
			if (ShowInstructions) TraceDown("--> INS --> " + format, args);
		}

		public void Dispose()
		{
			Dispose(true);
		}
		protected virtual void Dispose(Boolean disposing)
		{
			GC.SuppressFinalize(this);
			if (_databuffer.IsValueCreated) _databuffer.Value.Dispose();
		}

		/// <summary>
		/// Decode buffer contents.
		/// </summary>
		public void Decode(Stream input)
		{
			byte[] buf = new byte[4096];
			int count;
			// Each chunk is decoded as it is read, and the state carries over, so an instruction
			// may span two reads.
			while (0 < (count = input.Read(buf, 0, buf.Length)))
			{
				int more;
				while (count < buf.Length && 0 < (more = input.Read(buf, count, buf.Length - count))) count += more;
				Decode(buf, 0, count);
			}
		}
		/// <summary>
		/// Reads 4-byte little-endian instruction words, plus their inline or variable data, in the
		/// order the writer pads them.
		/// </summary>
		public void Decode(byte[] input, int offset, int length)
		{
			var limit = offset + length;

			while (offset < limit)
			{
				int avail;
				switch (_cstate)
				{
				case ContentState.normal:
					{
						// Assumes at least four bytes remain at offset; Decode(Stream) passes whole
						// chunks of 4096 bytes, so a header word is not split across them.
						_iw0 = BitConverter.ToUInt32(input, offset);
						offset += sizeof(uint);

						DecodeInstruction(_iw0);
					}
					break;
				case ContentState.schema:
					{
						var octets = 0;
						int idx;
						// scan ahead in buffer for some amount of EOF sentinels
						for (idx = offset; idx < limit && _schemaeof < 4; idx++)
						{
							if (input[idx] == 0x03) { octets++; _schemaeof++; }
						}

						// process content until matching: <eof>*4
						ProcessSchemaData(input, offset, (idx - offset - octets));
						offset = idx;

						// final <eof> sequence found, return to normal IW0 processing
						if (4 <= _schemaeof)
						{
							_schemaeof = 0;
							ProcessSchemaFinal();
							SetContentState(ContentState.normal);
						}
					}
					break;
				case ContentState.vardata:
					// A variable payload may span chunks; _varemaining tracks what is still owed,
					// and the collected data is handed on only once it reaches zero.
					avail = Math.Min(_varemaining, limit - offset);
					DataBuffer.Write(input, offset, avail);
					_varemaining -= avail;
					// Rounds up to the writer's 4-byte padding, e.g. 5 bytes advances the offset
					// by 8.
					offset += (avail + 3) & ~3; // also skip pad bytes

					if (0 == _varemaining)
					{
						ProcessPartEnd();
					}
					break;
				// Second word of a Double-class instruction: exactly 4 bytes passed on as data.
				case ContentState.iw1:
					var qw1 = new byte[4];
					Array.Copy(input, offset, qw1, 0, 4);
					offset += 4;
					ProcessResult(_inscode, _flags, 4, qw1);
					_cstate = ContentState.normal;
					break;
				default:
					throw new InvalidOperationException();
				}
			}
		}

		enum ContentState
		{
			normal,
			schema,
			iw1,
			vardata,
		}

		protected virtual void Print(DataTypeIdentifier typeid, byte[] data) { /* base: no output */ }
		protected virtual void ClearResults()
		{
			_results.Clear();
		}
		protected virtual void OnSchemaReceived(string sql) { /* discard schema; base: no output */ }
		protected virtual void OnSchemaModified() { /* result of DDL; base: no output */ }
		protected virtual IReadOnlyList<RecordSet> DetachResults()
		{
			var output = _results;
			_results = new List<RecordSet>();
			return output;
		}
		protected virtual void ProcessRaiseError(int rc) { throw new Exceptions.RaiseErrorException((DB_STATUS)rc, _warning); }
		protected virtual void ProcessStatementCompleted(int status) { }

		protected virtual void OnBeforeProcessInstruction(InstructionCode inscode) { }

		/// <summary>
		/// Splits the header word into class, opcode, flags and length fields; what Single-class
		/// carries in the length field is its index, such as a status code.
		/// </summary>
		private void DecodeInstruction(uint iw0)
		{
			_cls = (OpcodeClass)(iw0 >> InstructionFormat.ClassOffset);
			_inscode = (InstructionCode)((iw0 >> InstructionFormat.OpcodeOffset) & (InstructionFormat.OpcodeLimit - 1));
			_flags = (int)((iw0 >> InstructionFormat.FlagsOffset) & (InstructionFormat.FlagsLimit - 1));
			var length = iw0 & (InstructionFormat.LengthLimit - 1);
			var index = (int)length;
			switch (_cls)
			{
			case OpcodeClass.Single:
				ProcessResult(_inscode, _flags, index, null);
				break;
			case OpcodeClass.Double:
				_cstate = ContentState.iw1;
				break;
			case OpcodeClass.Variable:
				_varemaining = (int)length;
				_cstate = ContentState.vardata;
				// Clears the shared buffer before each variable payload so data from the previous
				// one does not leak in; a part that continues a payload adds to it.
				if (!_continued) DataBuffer.SetLength(0);
				_continued = length == InstructionFormat.PartLength;
				// An empty payload (a NULL printed, or the empty last part of a payload) is complete
				// at once, also as the last word read.
				if (0 == length)
				{
					ProcessPartEnd();
				}
				break;
			default:
				throw new Exception($"E2124-22: unexpected opcode class [{_cls.ToString()}].");
			}
		}

		/// <summary>
		/// A full part (InstructionFormat.PartLength) is followed by the next part of the same
		/// payload; the payload is handed on after its last part.
		/// </summary>
		private void ProcessPartEnd()
		{
			if (!_continued)
			{
				var data = DataBuffer.ToArray();
				ProcessResult(_inscode, _flags, data.Length, data);
			}
			SetContentState(ContentState.normal);
		}

		/// <summary>
		/// The schema buffer is created only on entering schema state, so SchemaData must come
		/// before any schema bytes.
		/// </summary>
		private void SetContentState(ContentState snew)
		{
			if (_cstate != snew)
			{
				_cstate = snew;
				if ((ContentState.schema == _cstate))
				{
					InitializeForSchemaData();
				}
			}
		}
		/// <summary>
		/// Dispatches a fully decoded instruction; flags hold the data type for Print and Warning,
		/// and unknown codes are only logged.
		/// </summary>
		private void ProcessResult(InstructionCode inscode, int flags, int index, byte[] data)
		{
			OnBeforeProcessInstruction(inscode);
			// A warning just ahead of a raised error is that error's message (RAISERROR).
			if (inscode != InstructionCode.RaiseError) _warning = null;
			switch (inscode)
			{
			case InstructionCode.Print:
			case InstructionCode.Warning:
				Print((DataTypeIdentifier)flags, data);
				if (inscode == InstructionCode.Warning && data.Length != 0) _warning = DataTypeFactory.Create((DataTypeIdentifier)flags).ExtractBareValue(data)?.ToString();
				break;
			case InstructionCode.RecordSetHeader:
				ProcessRecordHeader(data);
				break;
			case InstructionCode.RecordSelect:
				ProcessRecordSelect(data);
				break;
			case InstructionCode.RecordSetTrailer:
				ProcessRecordTrailer(data);
				break;
			case InstructionCode.StatementCompleted:
				ProcessStatementCompleted(index);
				break;
			case InstructionCode.RaiseError:
				ProcessRaiseError(index);
				break;
			case InstructionCode.SchemaData:
				SetContentState(ContentState.schema);
				break;
			case InstructionCode.SchemaModified:
				OnSchemaModified();
				break;
		#region unimplemented
			default:
				Common.Log.Warning("W2428-03: [VmCodeReader] ignored result instruction [{0}].", inscode);
				break;
				#endregion
			}
		}

		private void InitializeForSchemaData()
		{
			_schemabuffer = new MemoryStream();
		}
		private void ProcessSchemaData(byte[] code, int offset, int length)
		{
			_schemabuffer.Write(code, offset, length);
		}
		private void ProcessSchemaFinal()
		{
			// convert collected octets back into readable text
			_schemabuffer.Position = 0;
			string sql;
			using (var tr = new StreamReader(_schemabuffer, Encoding.UTF8, false))
			{
				sql = tr.ReadToEnd();
				// Drops the buffer so any later schema data needs a fresh SchemaData instruction.
				_schemabuffer = null;
			}

			OnSchemaReceived(sql);
		}
		private void ProcessRecordHeader(byte[] data)
		{
			_layout = ClientRecordLayout.FromHeader(data);
			if (ShowLayout || ShowInstructions) TraceDown("record-layout: \n{0}", _layout.ToDebugString());

			_currentset = new RecordSet(_layout);
		}
		/// <summary>
		/// Requires a preceding RecordSetHeader; otherwise _layout and _currentset are null.
		/// </summary>
		private void ProcessRecordSelect(byte[] data)
		{
			// inflate and store the record
			_currentset.AddRecord(new RecordDataReader().Deserialize(_layout, data));
		}
		private void ProcessRecordTrailer(byte[] data)
		{
			var type = DataTypeFactory.Create(DataTypeIdentifier.INT);
			// Trailer data holds the affected-row count as an INT at offset 0.
			var rc = type.ExtractInt32(data, 0);

			if (ShowCount || ShowData) Trace("{0} row(s) affected.", rc);

			// conclude the record set
			_results.Add(_currentset);
			_currentset = null;
		}
	}
}
