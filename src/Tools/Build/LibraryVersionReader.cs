using System;
using System.IO;

namespace Tools.Build
{
    using Common;


	/// <summary>
	/// Read version properties from a file.
	/// </summary>
	public class LibraryVersionReader
	{
		/// <summary>
		/// First bytes of the magic token.
		/// </summary>
		private byte[] _searchsequence = new byte[] { 0xF, 0xDD, 0x27, 0x54 };

		/// <summary>
		/// Search state
		/// </summary>
		private int _searchstate;

		/// <summary>
		/// Set once the full magic has matched, to the number of payload bytes after the marker: 64
		/// - 16 = 48.
		/// </summary>
		private int _datalength = 0;

		private MemoryStream _data;

		private long _offset;

		/// <summary>
		/// GUID is expressed as a 16 byte number, used as magic token marking
		/// the version data structure.
		/// </summary>
		private static readonly Guid _magic =
			Guid.Parse("{5427DD0F-152F-4419-BC89-BCE2A9E12BD1}");

		public const int MagicLength = 16;
		
		/// <summary>
		/// Length of the data structure present in version file.
		/// </summary>
		public const int VersionDataLength = 64;

		/// <summary>
		/// Bitness of the library, 0 when no version data was found.
		/// </summary>
		public int Bitness { get; private set; }

		public bool IsVersionPresent { get; private set; }
		
		public Version Version { get; private set; }

		public LibraryPlatform Platform { get; private set; }

		public void Read(string filename)
		{
			using (Stream file = File.OpenRead(filename))
			{
				IsVersionPresent = SearchMagic(file);
				if (IsVersionPresent)
				{
					_data.Position = 0;
					BinaryReader r = new BinaryReader(_data);

					// Payload layout: four Int32 version parts, an Int32 platform and an Int32
					// bitness, 24 bytes in little-endian order as BinaryReader reads it.
					int[] d = new int[4];
					
					for (int i = 0; i < d.Length; i++)
					{
						d[i] = r.ReadInt32();
					}
					
					Version = new Version(d[0], d[1], d[2], d[3]);
					Platform = (LibraryPlatform)r.ReadInt32();
					Bitness = r.ReadInt32();
				}
			}
		}

		/// <summary>
		/// Read until file is EOF or all data has been read.
		/// </summary>
		///
		/// <param name="file">
		/// File open for reading.
		/// </param>
		private bool SearchMagic(Stream file)
		{
			// The search state survives across buffer reads, so a marker split over two 16 KiB
			// blocks is still found.
			byte[] buff = new byte[16 * 1024];
			byte[] m = new byte[MagicLength];

			_searchstate = 0;
			_data = null;
			int r;

			while (0 < (r = file.Read(buff, 0, buff.Length)))
			{
				for (int i = 0; i < r; i++)
				{
					byte b = buff[i];

					// Candidate bytes are captured while the first four bytes are matched and the
					// remaining twelve are collected.
					if (_searchstate < m.Length)
					{
						m[_searchstate] = b;
					}

					if (_searchstate < _searchsequence.Length)
					{
						if (b == _searchsequence[_searchstate])
						{
							_searchstate++;
						}
						else
						{
							// A mismatching byte restarts the search and is re-examined as a
							// possible first byte.
							_searchstate = 0;

							if (b == _searchsequence[0])
							{
								m[0] = b;
								_searchstate = 1;
							}
						}
					}
					else if (_searchstate < MagicLength)
					{
						_searchstate++;

						if (_searchstate == MagicLength)
						{
							// Guid.ToByteArray uses the mixed-endian layout, so the first four
							// file bytes are the first GUID group in reverse order.
							if (!new ByteArrayComparer().Equals(m, _magic.ToByteArray()))
							{
								Log.Warning(
									"W2619-13: SOLDATRA CLIB magic found but not matched:\n" +
									"{0}\n" +
									"- expected:\n" +
									"{1}",
									m.ToHex(), _magic.ToByteArray().ToHex());

								// On a false match the scan resumes after the sixteen bytes just
								// read.
								_searchstate = 0;
							}
							else
							{
								_data = new MemoryStream();
								_datalength = VersionDataLength - MagicLength;
								_searchstate++;
							}
						}
					}
					else if (_searchstate <= (MagicLength + _datalength))
					{
						_data.WriteByte(b);
						_searchstate++;
					}
					else
					{
						// all done.
						break;
					}
				}

				_offset += r;
			}

			// The result is true once a marker matched, even if the file ended before the whole
			// payload was collected.
			return _data != null;
		}
	}
}
