/*
 * Stores several named block-device files inside one physical container file and runs every
 * operation through the StatefulObject event queue. Each public method queues an event, and the
 * matching Process handler runs it and completes it, so callers block until the container has
 * acted. Mounting or the first open moves the container from Opening (physical file opened)
 * through Loading (headers read, file maps rebuilt) to Ready, where open requests that had to wait
 * are replayed. During normal use each FileHeader and DataBlock is appended at the end of the
 * stream, and reads seek into an earlier DataBlock's payload. Consolidation rewrites all records
 * into a temporary file with contiguous data per file and swaps that file in, and exceptions in
 * queued steps become an ErrorEvent that moves the container to Failed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Common;
using Common.Segmentation;
using Common.Stateful;
using SOLDATRA.BlockDevices.Abstract;
using SOLDATRA.BlockDevices.Data;
using SOLDATRA.BlockDevices.Protection;
using SOLDATRA.BlockDevices.Serialization;
using SOLDATRA.Diagnostics;

namespace SOLDATRA.BlockDevices
{
	public abstract partial class BlockDeviceContainer : StatefulObject
	{
		#region Verbosity

		/// <summary>
		/// Each switch asks ClassTrace whether its flag type is enabled every time it is read, so
		/// tracing can change while the container runs; they are virtual so a subclass can force
		/// one on or off.
		/// </summary>
		protected virtual bool Verbose {
			get { return ClassTrace.IsTraceEnabled(typeof (BlockDeviceVerboseTraceFlag)); }
		}

		protected virtual bool ShowLoading {
			get { return ClassTrace.IsTraceEnabled(typeof (BlockDeviceLoadingTraceFlag)); }
		}

		protected virtual bool ShowConsolidate {
			get { return ClassTrace.IsTraceEnabled(typeof (BlockDeviceConsolidateTraceFlag)); }
		}

		protected virtual bool ShowBlockWrite {
			get { return ClassTrace.IsTraceEnabled(typeof (BlockDeviceWritingTraceFlag)); }
		}

		/// <summary>
		/// Fixed to true, so protection messages are traced whatever the trace configuration.
		/// </summary>
		protected virtual bool ShowProtection {
			get { return true; }
		}

		protected virtual bool ShowIO {
			get { return ClassTrace.IsTraceEnabled(typeof (BlockDeviceIOTraceFlag)); }
		}

		protected override bool ShowEvents {
			get { return ClassTrace.IsTraceEnabled(typeof (BlockDeviceEventsTraceFlag)); }
		}

		protected override bool ShowState {
			get { return ClassTrace.IsTraceEnabled(typeof (BlockDeviceStateTraceFlag)); }
		}

		protected virtual bool ShowPhysicalFile {
			get { return ClassTrace.IsTraceEnabled(typeof (BlockDevicePhysicalFileTraceFlag)); }
		}


		/// <summary>
		/// Logs the file index, the characteristic, the block's LBA and CP plus HeaderLength. When
		/// a buffer is given, up to its first 64 bytes are hex-dumped; ReadWork passes no buffer,
		/// so reads log only the header line.
		/// </summary>
		private void TraceRead(BlockDeviceFile file, DataBlock data, byte[] buffer = null)
		{
			if (ShowIO) {
				Log.Create(LogSeverity.network)
					.WithHeader("---->" + " R-DATA " + file.FileIndex.ToString("D") + " " + file.Characteristic.ToString().PadRight(8) + 
						" " + data.LBA.ToString("X8") + " " + (data.CP + data.HeaderLength).ToString("X8"))
					.WithData(buffer != null ? "\n" + HexDump.Convert(buffer, 0, Math.Min(buffer.Length, 64), 16) : null)
					.Submit();
			}
		}

		/// <summary>
		/// Logs the range from LBA to LBA plus Length and the TS value; WriteWork passes the
		/// buffer, so up to the first 64 written bytes are dumped when ShowIO is on.
		/// </summary>
		private void TraceWrite(BlockDeviceFile file, DataBlock data, byte[] buffer = null)
		{
			if (ShowIO) {
				Log.Create(LogSeverity.pimp)
					.WithHeader("<----" + " W-DATA " + data.FileIndex.ToString() + " " + file.Characteristic.ToString().PadRight(8) + 
						" [" + data.LBA.ToString("X8") + ".." + (data.LBA + data.Length).ToString("X8") + "] @" + data.TS.ToString("D6"))
					.WithData(buffer == null ? null : "\n" + HexDump.Convert(buffer, 0, Math.Min(buffer.Length, 64), 16))
					.Submit();
			}
		}

		#endregion


		#region Construction

		/// <summary>
		/// Only records configuration and registers handlers; no file is touched until a MountEvent
		/// or OpenEvent moves the container to Opening. A null path throws here, while blank or
		/// directory paths are rejected only when the file is opened.
		/// </summary>
		public BlockDeviceContainer(string physicalpath)
		{
			// Interlocked keeps IDs distinct even when containers are built on different threads;
			// the ID shows up in ToString.
			ID = Interlocked.Increment(ref _idseed);
			PhysicalPath = physicalpath 
				?? throw new ArgumentNullException("physicalpath");
			// The key depends only on PhysicalPath: the prefixed path is hashed, encoded, cut to
			// 16 characters and given a "cs:" prefix.
			ContainerKey = "cs:" + ("cs:" + PhysicalPath).ToSHA256().ToBase32().Substring(0, 16);
			CreateIf = true;
			// Lazy delays building ContainerProtection until Protection is first read, so a method
			// preset stored by ProcessProtection while Initial can still reach ValidateProtection.
			_protection = new Lazy<ContainerProtection>(ValidateProtection);
			_filesbyname = new Dictionary<string, BlockDeviceFile>();
			_filesbyindex = new Dictionary<int, BlockDeviceFile>();
			_openwaiters = new WaitableEventQueue<OpenEvent>();

			// Each event type maps to exactly one handler; together these handlers drive the state
			// machine in the State-Management region.
			AddHandler<MountEvent>(ProcessMount);
			AddHandler<OpenEvent>(ProcessOpen);
			AddHandler<OpenPhysicalEvent>(ProcessOpenPhysical);
			AddHandler<LoadEvent>(ProcessLoad);
			AddHandler<HeadersEvent>(ProcessHeaders);
			AddHandler<ReadEvent>(ProcessRead);
			AddHandler<WriteEvent>(ProcessWrite);
			AddHandler<ConsolidateBeginEvent>(ProcessConsolidateBegin);
			AddHandler<ConsolidateTriggerEvent>(ProcessConsolidateTrigger);
			AddHandler<ConsolidateEndEvent>(ProcessConsolidateEnd);
			AddHandler<ProtectionEvent>(ProcessProtection);
			AddHandler<CloseEvent>(ProcessClose);
			AddHandler<DisposeEvent>(ProcessDispose);
			AddHandler<ErrorEvent>(ProcessError);
		}


		public override string ToString()
		{
			return GetType().Name + "(" + ID.ToString() + ")";
		}

		private ContainerProtection ValidateProtection()
		{
			return new ContainerProtection(_securitymethodpreset);
		}

		/// <summary>
		/// Disposal is queued rather than done here, so events already in the queue run first and
		/// ProcessDispose then moves the container to Final.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			QueueEvent(new DisposeEvent());
		}

		#endregion


		#region Diagnostics

		protected void Check(bool condition, string message = null)
		{
			RuntimeChecking.Check(condition, message);
		}

		#endregion

		#region Physical-File Services

		/// <summary>
		/// A missing file is created unless CreateIf has been set false, in which case
		/// FileNotFoundException is thrown. The stream is opened for asynchronous read/write with a
		/// 4096-byte buffer and FileShare.None, so a second open of the same container fails while
		/// this one is held.
		/// </summary>
		private FileStream ValidatePhysicalFileStream()
		{
			if (String.IsNullOrWhiteSpace(PhysicalPath)) {
				throw new ArgumentException("E4273-10: BDCS physical path required.");
			}

			if (Directory.Exists(PhysicalPath)) {
				throw new ArgumentException("E4193-04: BDCS expected container file argument, not a directory.");
			}

			Trace(ShowPhysicalFile, "M4273-09: BDCS opening " + PhysicalPath.Quote() + " ...");

			if (!File.Exists(PhysicalPath) && !CreateIf) {
				throw new FileNotFoundException("E4336-18: BDCS container file " + PhysicalPath.Quote() + " was not found.");
			}

			var output
				= new FileStream(PhysicalPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 4096, true);

			Trace(Verbose, "M4193-05: BDCS container " + ContainerKey + " " + PhysicalPath.Quote() + " (" 
				+ output.SafeFileHandle.DangerousGetHandle().ToString() + ") opened.");
			return output;
		}

		/// <summary>
		/// Must run before any state implementing IContainerOpen is entered, because OnStateChanged
		/// checks _physicalfile on that transition; the Check also forbids opening twice.
		/// </summary>
		private void OpenPhysicalFile()
		{
			Check(_physicalfile == null);
			_physicalfile = ValidatePhysicalFileStream();
			Trace(Verbose, "M4294-01: BDCS open " + PhysicalPath.Quote() + " (" + _physicalfile.Length.ToString() + " bytes).");
		}

		private void CheckPhysicalFile()
		{
			Check(_physicalfile != null);
		}

		/// <summary>
		/// Called by OnStateChanged when leaving the open states. Close errors are only logged as a
		/// warning, and both fields are cleared either way, so a later OpenPhysicalFile passes its
		/// null check.
		/// </summary>
		private void ClosePhysicalFile()
		{
			try {
				Trace(ShowPhysicalFile, "M4243-12: BDCS container " + PhysicalPath.Quote() + " closing ...");
				_physicalfile?.Close();
				_protectedstream?.Close();
			}
			catch (Exception exception) {
				Warning(true, "W4243-12: physical file closing error.", exception);
			}

			_protectedstream = null;
			_physicalfile = null;
		}

		#endregion

		#region Loading

		/// <summary>
		/// Lazy iterator over every record from position 0 to the end of UnderlayStream; nothing
		/// runs, not even the Checks, until enumeration starts. Key and verification records are
		/// consumed here and never yielded, and the first verification record opens
		/// _protectedstream, after which UnderlayStream reads through it. A DataBlock payload is
		/// skipped by seeking Length bytes from the current position after the header is yielded,
		/// so a consumer must not move the stream between iterations.
		/// </summary>
		private IEnumerable<BlockHeader> ValidateHeaders()
		{
			int headercount = 0;

			Check(IsProcessing);
			Check(!IsProtectedStream);

			Trace(Verbose, "R4281-16: BDCS validating headers in state [" + State + "] ...");
			UnderlayStream.Position = 0;

			while (UnderlayStream.Position < UnderlayStream.Length) {
				var header = BlockSerializer.Deserialize(UnderlayStream);
				if (ShowLoading) {
					Log.Create(LogSeverity.network)
						.WithHeader("M4193-14: ====> " + (UnderlayStream is ProtectedFileStream ? "$" : "@") 
							+ header.CP.ToString("X8") + " [" + header + "]")
						.WithFormattedData(header)
						.Submit();
				}
				++headercount;

				if (header is ProtectionKeyHeader keyheader) {
					Protection.Add(keyheader);
					continue;
				}

				// The first verification record is registered with 0 and any later ones with 1,
				// passed to Protection as they stand.
				if (header is ProtectionVerificationHeader verify) {
					if (!IsProtectedStream) {
						Protection.Add(verify, 0);
						Trace(ShowProtection, "M4248-07: BDCS protected section starts at 0x" + _physicalfile.Position.ToString("X8") + ".");
						_protectedstream = Protection.OpenStream(_physicalfile);
					}
					else {
						Protection.Add(verify, 1);
					}
					continue;
				}

				yield return header;

				if (header is DataBlock data) {
					UnderlayStream.Seek(data.Length, SeekOrigin.Current);
				}
			}

			Trace(Verbose, "M4193-20: BDCS container loaded " + headercount.ToString() + " record(s).");
		}

		/// <summary>
		/// StartingBlock records are skipped, FileHeader records create files, DataBlock records go
		/// into their file's map, and any other record type throws NotSupportedException. A file's
		/// header must come before its data, since LoadData throws for an unknown index.
		/// </summary>
		private void Load(IEnumerable<BlockHeader> headers)
		{
			int filecount = 0;

			foreach (var header in headers) {
				if (header is StartingBlock) {
					continue;
				}

				if (header is FileHeader fileheader) {
					// A repeated index is ignored with a warning, so the first header wins.
					// _lastfileindex ends as the highest index loaded: headers 1, 4, 2 leave it at
					// 4, and the next new file in OpenWork gets 5.
					if (!_filesbyindex.ContainsKey(fileheader.FileIndex)) {
						LoadFileHeader(fileheader);
						_lastfileindex = Math.Max(_lastfileindex, fileheader.FileIndex);
						filecount++;
					}
					else {
						Warning(true, "W4244-10: BDCS duplicated file-header ignored.");
					}
					continue;
				}

				if (header is DataBlock data) {
					LoadData(data);
					continue;
				}

				throw new NotSupportedException("E4193-10: BDCS block [" + header + "] was not supported.");
			}

			// Consolidation is requested only when no file header was loaded, as in a freshly
			// created empty container.
			QueueEvent(new HeadersEvent(filecount == 0));
		}

		/// <summary>
		/// Keeps both lookup dictionaries in step; Dictionary.Add throws if the name is already
		/// registered under another index.
		/// </summary>
		private void LoadFileHeader(FileHeader fileheader)
		{
			var file = CreateBlockDeviceFile(fileheader.FileName, fileheader.FileIndex, fileheader.Characteristic);
			_filesbyname.Add(file.Name, file);
			_filesbyindex.Add(file.FileIndex, file);
			Trace(ShowLoading, "M4193-09: file " + file.Name.Quote() + " added.");
		}

		/// <summary>
		/// Only persistent files have a segment map; a block for a TEMP file fails the Check, and a
		/// block for an index with no file throws ApplicationException.
		/// </summary>
		private void LoadData(DataBlock data)
		{
			BlockDeviceFile file;

			if (_filesbyindex.TryGetValue(data.FileIndex, out file)) {
				if (file is PersistentBlockDeviceFile persistent) {
					persistent.Map.Insert(data);
				}
				else {
					Check(false, "E4227-03: cannot load blocks into temporary file.");
				}
			}
			else {
				throw new ApplicationException("E4193-26: data block [" + data + "] bad file-index.");
			}
		}

		#endregion

		#region Consolidation

		/// <summary>
		/// Stores information about a file and the distribution of block-content for that file.
		/// </summary>
		private class ConsolidationEntry
		{
			/// <summary>
			/// Map gathers the file's DataBlocks as segments; an entry whose Count is zero has no
			/// data and is not rewritten.
			/// </summary>
			public BlockDeviceSegmentMap Map { get; }
			public FileHeader Header { get; }

			public int Count {
				get { return Map.SegmentCount; }
			}

			public ConsolidationEntry(FileHeader fileheader)
			{
				Header = fileheader;
				Map = new BlockDeviceSegmentMap();
			}
		}

		/// <summary>
		/// Cryptograms are generated before ConsolidateWork copies the protection entries. Any
		/// failure becomes an ErrorEvent, so the container moves to Failed instead of returning to
		/// its previous state.
		/// </summary>
		private void ConsolidateGuarded()
		{
			try {
				Trace(ShowConsolidate, "M4244-13: container " + ContainerKey + " consolidating with " + _filesbyindex.Count.ToString() + " file(s) open ...");
				Protection.GenerateCryptograms();
				ConsolidateWork();
			}
			catch (Exception exception) {
				QueueEvent(new ErrorEvent(exception));
			}
		}

		/// <summary>
		/// Loads the existing file-contents distribution (map) for the given container.
		/// Rewrites the given container into a new temporary one.  On completion of this
		/// procedure, the maintained containee and its physical file is replaced with the
		/// newly produced temporary one.
		///
		/// It is safe to assume that consolidation does not alter the contents (in the
		/// sense of FILE verbs and DATA containment) of a container.  Instead, consolidation
		/// combines all DATA-segments into a contiguous representation (per FILE), such that
		/// all orphaned or segmented contributions are resolved.  This is sometimes referred
		/// to as "residual clutter", which is nothing more than the waste of disk space.  Not
		/// being a disk-file system the concerns of efficiency are rationally subordinated to
		/// (other) more understandable considerations.
		/// </summary>
		/// <remarks>
		/// When protection is engaged, control records (FILE and DATA) remain not encrypted,
		/// while the protection-records (also not encrypted) are installed into the target.
		/// </remarks>
		private void ConsolidateWork()
		{
			// Consolidating is an open state, so _physicalfile is available for reading
			// throughout.
			Check(IsProcessing);
			Check(IsOpen);
			var entries = new SortedDictionary<int, ConsolidationEntry>();

			var tempfile = ValidateConsolidationTemporaryFile();
			// ToArray reads every record before the temporary file is written, and registers
			// protection keys as a side effect of ValidateHeaders.
			BlockHeader[] blocks = ValidateHeaders().ToArray();

			// CreateNew fails if the temporary file exists; ValidateConsolidationTemporaryFile
			// deleted any leftover just before.
			using (var output = File.Open(tempfile, FileMode.CreateNew)) {
				Stream destination = output;

				// Key records and verification header 1 are written to the raw output first; only
				// then does destination switch to a protected stream over the same output, and
				// header 2 goes through that stream.
				if (IsProtected) {
					Check(Protection != null, "E4245-09: protection required.");

					foreach (var entry in Protection.Entries) {
						ConsolidateWriteBlock(destination, entry.Header);
					}

					ConsolidateWriteBlock(destination, Protection.CreateVerificationHeader(1));
					destination = Protection.OpenStream(output);
				}

				if (IsProtected) {
					ConsolidateWriteBlock(destination, Protection.CreateVerificationHeader(2));
				}

				foreach (var block in blocks) {
					if (block is StartingBlock start) {
						ConsolidateWriteBlock(destination, start);
						continue;
					}

					if (block is ProtectionVerificationHeader) {
						continue;
					}

					if (block is FileHeader fileheader) {
						// Assignment by index keeps the last header seen for an index, and
						// SortedDictionary makes the data pass below run in ascending index order.
						entries[fileheader.FileIndex] = new ConsolidationEntry(fileheader);
						ConsolidateWriteBlock(destination, fileheader);
						continue;
					}

					if (block is DataBlock datablock) {
						// Data is not copied here, only entered into the file's map. A block whose
						// FileIndex had no earlier header throws KeyNotFoundException, which
						// ConsolidateGuarded reports as an ErrorEvent.
						entries[datablock.FileIndex].Map.Insert(datablock);
						continue;
					}

					throw new NotSupportedException("E4245-23: container block [" + block + "] was not accepted.");
				}

				// All FileHeaders are already written, so each file's merged data follows after
				// them.
				foreach (var kvp in entries.Values) {
					if (0 < kvp.Count) {
						ConsolidateFile(destination, kvp);
					}
				}
			}

			// The using block has disposed the output before the file is moved into place, and
			// reloading runs only once the replacement is open.
			ConsolidateInstallReplacement(tempfile);
			ConsolidateReloadFiles();
			Trace(Verbose, "R4244-14: container " + ContainerKey + " consolidation completed.");
			// ConsolidateEndEvent returns the container to the state saved in
			// Consolidating.Previous.
			QueueEvent(new ConsolidateEndEvent());
		}

		/// <summary>
		/// A storage-notation must not be protected, therefore we operate on the
		/// destination argument (stream) directly.  Note that the intend of block-
		/// headers is, in general, to not directly reference absolute position
		/// data.  But in certain contexts it is useful to write position dependent
		/// records.
		/// </summary>
		private void ConsolidateWriteBlock(Stream destination, BlockHeader header)
		{
			// The start position is kept only for the trace; Serialize writes at the stream's
			// current position, which ConsolidateFile relies on when it rewrites a placeholder
			// header.
			long basisposition = destination.Position;
			BlockSerializer.Serialize(destination, header);

			if (ShowBlockWrite) {
				Log.Create(LogSeverity.network)
					.WithHeader(
						"M4245-20: <~~~~ " + (destination is ProtectedFileStream ? "$" : "@") + 
							basisposition.ToString("X8") + ", " + 
							header.CP.ToString("X8") + " [" + header + "]")
					.WithFormattedData(header)
					.Submit();
			}
		}

		/// <summary>
		/// After the swap each file's old block map points into the replaced file, so every map is
		/// cleared. When consolidation started from Ready, the new file's headers are read again
		/// and data blocks are refilled into files still registered, with a warning for unknown
		/// indices; from Closed, no file may be registered.
		/// </summary>
		private void ConsolidateReloadFiles()
		{
			var consolidating = State as Consolidating;
			Check(consolidating != null);

			foreach (var file in _filesbyindex.Values) {
				file.Clear();
			}

			if (consolidating.Previous is Ready) {
				var headers = ValidateHeaders()
					.ToList();  // For side-effects (block-map).

				foreach (var datablock in headers.OfType<DataBlock>()) {
					if (_filesbyindex.ContainsKey(datablock.FileIndex)) {
						LoadData(datablock);
						continue;
					}

					Warning(true, "W4281-10: unexpected file index, ignored.");
				}
			}
			else {
				Check(_filesbyindex.Count == 0);
			}
		}

		/// <summary>
		/// Completes the consolidation by executing a file-rename transaction (in an exception
		/// safe manner).
		/// </summary>
		private void ConsolidateInstallReplacement(string filename)
		{
			string backup;

			// The old length is captured before Close for the final log line.
			long OldFileLength = _physicalfile.Length;
			_physicalfile.Close();

			// The extension is replaced by a time-based code plus ".bak", so "data.box" becomes
			// "data.<code>.bak".
			backup = DateTimeEncoding.EncodeBase36(UniqueTimeSource.GetUniqueTime());
			backup = Path.ChangeExtension(PhysicalPath, backup + ".bak");

			Trace(ShowConsolidate, "M4244-08: container " + ContainerKey + " backup to " + backup.Quote() + " ...");
			// The original is moved aside before the temporary file takes its name, so the old
			// container stays on disk under the backup name.
			File.Move(PhysicalPath, backup);

			Trace(ShowConsolidate, "M4244-08: container " + ContainerKey + " move in " + filename + " ...");
			File.Move(filename, PhysicalPath);
			// Reopened through the same validation as at mount, so _physicalfile again holds an
			// exclusive handle, now to the consolidated content.
			_physicalfile = ValidatePhysicalFileStream();

			long NewFileLength = _physicalfile.Length;
			Log.CreateInformation()
				.WithHeader("M4245-03: container " + ContainerKey + " consolidated (" + OldFileLength.ToString() + " => " + NewFileLength.ToString() + ").")
				.Submit();
		}

		/// <summary>
		/// Removes any existing temporary file with a basic sanity check of the existing path, and
		/// otherwise constructs a definition of the fully qualified path for the associated temporary
		/// file.
		/// </summary>
		private string ValidateConsolidationTemporaryFile()
		{
			// The temporary path swaps the extension for ".cda", so "data.box" gives "data.cda"
			// beside the container, and the later File.Move stays within that directory.
			string tempfilename = Path.ChangeExtension(PhysicalPath, ".cda");

			Trace(Verbose, "W4243-19: container " + ContainerKey + " consolidate into " + tempfilename + " ...");

			if (File.Exists(tempfilename)) {
				Trace(Verbose, "M4244-01: container " + ContainerKey + " found existing temporary file, deleting ...");
				File.Delete(tempfilename);
			}

			return tempfilename;
		}

		/// <summary>
		/// Writes a header for the given file (which has never been written), and
		/// subsequently writes blocks up to a maximum.
		/// </summary>
		private void ConsolidateFile(Stream destination, ConsolidationEntry entry)
		{
			// Writes a placeholder DataBlock with Length 0 and stores its position in CP, then
			// appends each read instruction's bytes while each one starts exactly where the
			// previous ended. On a gap or at the end, the placeholder is rewritten at CP with the
			// summed length and writing resumes at the end of the stream.
			DataBlock destinationblock = null;
			IEnumerator<ReadInstruction<DataBlock>> block;

			long accumulateddatalength = 0;
			long startlba;
			long endlba;

			// The span runs from the first segment's LBA to LBALimit of GetSegment(-1), and Read
			// is asked for exactly that length.
			startlba = entry.Map.GetSegment(0).LBA;
			endlba = entry.Map.GetSegment(-1).LBALimit;

			Trace(ShowConsolidate, "M4243-18: consolidate file " + entry.Header.FileIndex.ToString() + " (" + entry.Header.FileName + ") " + 
				startlba.ToString("X8") + ".." + endlba.ToString("X8") + " " + entry.Header.FileName, entry.Map.ToDebugString());
			block = entry.Map.Read(startlba, endlba - startlba).GetEnumerator();

			for (;;) {
				// A null instruction marks the end; that pass first flushes any pending block,
				// then leaves the loop.
				ReadInstruction<DataBlock> readblock
					= block.MoveNext() ? block.Current : null;
				if (readblock != null) {
					Trace(ShowConsolidate, "M4244-03: read " + readblock.FileOffset.ToString("X8") + " " + 
						readblock.ContentOffset.ToString("X8") + " " + readblock.Length.ToString("X6") + " " + readblock.Content);
				}
				else {
					Trace(ShowConsolidate, "M4244-04: terminator");
				}

				// Instructions at 0x0 length 0x200 and 0x200 length 0x100 extend one block to
				// Length 0x300; a next one at 0x400 does not equal 0x0 + 0x300, so that block is
				// rewritten and a new one starts at 0x400.
				if (destinationblock != null) {
					// rewrite/merge (happens on block-writes)
					if (readblock == null || destinationblock.LBA + accumulateddatalength != readblock.FileOffset) {
						// Every FileHeader is written before any data, so a recorded CP lies past
						// the start of the stream.
						Check(0 < destinationblock.CP, "E4245-16: non-zero block position expected.");
						destinationblock.Length = (int) accumulateddatalength;
						destination.Position = destinationblock.CP;

						Trace(ShowConsolidate, "M4244-17: rewrite @" + destinationblock.CP.ToString("X8") + " " + destinationblock + " ...");
						ConsolidateWriteBlock(destination, destinationblock);

						// Seeking back to the end lets the next placeholder or payload append
						// after the data already copied.
						destination.Seek(0, SeekOrigin.End);

						destinationblock = null;
						accumulateddatalength = 0;
					}
				}

				if (readblock != null) {
					if (destinationblock == null) {
						destinationblock = new DataBlock();
						destinationblock.FileIndex = entry.Header.FileIndex;
						destinationblock.LBA = readblock.FileOffset;
						destinationblock.Length = 0;
						destinationblock.CP = destination.Position;
						ConsolidateWriteBlock(destination, destinationblock);
						accumulateddatalength = 0;
					}

					if (readblock.Content != null) {
						// The source position is the content block's CP plus HeaderLength,
						// advanced by how far this instruction starts into that block: CP 0x100,
						// HeaderLength 0x20, LBA 0x1000 and FileOffset 0x1040 give 0x160.
						UnderlayStream.Position = readblock.Content.CP + readblock.Content.HeaderLength 
							+ (readblock.FileOffset - readblock.Content.LBA);
						Check(UnderlayStream.Position + readblock.Length <= UnderlayStream.Length, 
							"E4293-11: stream length insufficient (" + (UnderlayStream.Position + readblock.Length).ToString("X6") + ".." + 
								UnderlayStream.Length.ToString("X6") + ").");

						Check(UnderlayStream.CopySection(destination, readblock.Length));
					}
					else {
						// Instructions without content are gaps in the file and are written as
						// zeros, so the merged block still covers them.
						BlockDeviceFOP.ZeroSection(destination, (int) readblock.Length);
					}

					accumulateddatalength += readblock.Length;
				}
				else {
					break; // for
				}
			}
		}


		/// <summary>
		/// Consolidation can begin only in an ICanConsolidate state (Ready or Closed). From Closed
		/// the physical file is opened first, because Consolidating is an open state and
		/// OnStateChanged would fail its Check. The caller is completed right away, before the run
		/// queued from OnEnterState finishes.
		/// </summary>
		private void ProcessConsolidateBegin(ConsolidateBeginEvent e)
		{
			bool waitable = false;
			Exception error = null;

			try {
				if (!IsConsolidationEnabled) {
					throw new InvalidOperationException("E4328-32: consolidation disabled.");
				}

				if (State is ICanConsolidate) {
					if (!(State is IContainerOpen)) {
						OpenPhysicalFile();
					}

					SetState(new Consolidating(State));
				}
				else {
					throw new InvalidOperationException("E4243-18: container cannot consolidate in state [" + State + "].");
				}
			}
			catch (Exception exception) {
				error = exception;
			}

			if (!waitable) {
				e.Complete(error);
			}
		}
		#endregion

		#region State-Management

		/// <summary>
		/// Entered on mount or first open; OnEnterState then queues OpenPhysicalEvent.
		/// </summary>
		protected class Opening : StatefulObject.StateBase
		{
			public Opening()
			{
			}
		}


		/// <summary>
		/// Open state while headers are read; entering it resets _lastfileindex and queues
		/// LoadEvent.
		/// </summary>
		protected class Loading : StatefulObject.StateBase, IContainerOpen
		{
			public Loading()
			{
			}
		}

		/// <summary>
		/// The container is in a state where (as far as the container is concerned) any file may
		/// be opened.
		/// </summary>
		protected class Ready : StatefulObject.StateBase, IContainerOpen, ICanConsolidate, ICanProtect
		{
			public Ready()
			{
			}
		}

		/// <summary>
		/// Reached when the last file closes, which closes the physical file; mount, open or
		/// consolidation may start again from here.
		/// </summary>
		protected class Closed : StatefulObject.StateBase, ICanConsolidate
		{
			public Closed()
			{
			}
		}

		/// <summary>
		/// The container is in consolidation, and audit is not performed on the
		/// receiver, other events are allowed to do all sorts of things (destructive
		/// ones).
		/// </summary>
		protected class Consolidating : StatefulObject.StateBase, IContainerOpen
		{
			/// <summary>
			/// State to return to at ConsolidateEndEvent; it also tells ConsolidateReloadFiles
			/// whether files must be reloaded.
			/// </summary>
			public StatefulObject.StateBase Previous;

			public Consolidating(StatefulObject.StateBase previous)
			{
				Previous = previous;
			}
		}

		/// <summary>
		/// Entering this state completes every pending open request with Error, and later
		/// ErrorEvents leave it unchanged.
		/// </summary>
		protected class Failed : StatefulObject.StateBase
		{
			public Exception Error { get; }

			public Failed(Exception error)
			{
				Error = error;
			}
		}

		protected class MountEvent : StatefulObject.WaitableEventBase
		{
		}

		protected class OpenEvent : WaitableEventBase
		{
			public readonly DeviceKind Characteristics;
			public readonly string FileName;
			/// <summary>
			/// Set by OpenWork and returned to the caller of Open.
			/// </summary>
			public BlockDeviceFile Result;

			public OpenEvent(string filename, DeviceKind character)
			{
				FileName = filename;
				Characteristics = character;
			}
		}

		protected class OpenPhysicalEvent : StatefulObject.EventBase
		{
		}

		protected class LoadEvent : StatefulObject.EventBase
		{
		}

		protected class HeadersEvent : EventBase
		{
			public bool ShouldConsolidate { get; }

			public HeadersEvent(bool shouldconsolidate)
			{
				ShouldConsolidate = shouldconsolidate;
			}
		}

		protected class ReadEvent : WaitableEventBase
		{
			public readonly BlockDeviceFile File;
			public readonly IOParameters IO;
			public readonly DataBlock Data;

			public ReadEvent(BlockDeviceFile file, IOParameters io, DataBlock data)
			{
				File = file;
				Data = data;
				IO = io;
			}
		}

		protected class WriteEvent : WaitableEventBase
		{
			public BlockDeviceFile File;
			public IOParameters IO;
			/// <summary>
			/// Set by WriteWork to the appended DataBlock, which a caller can pass back to Read to
			/// reach those bytes.
			/// </summary>
			public DataBlock Result;

			public WriteEvent(BlockDeviceFile file, IOParameters io)
			{
				File = file;
				IO = io;
			}
		}

		protected class ConsolidateBeginEvent : StatefulObject.WaitableEventBase
		{
		}

		protected class ConsolidateTriggerEvent : StatefulObject.EventBase
		{
		}

		protected class ConsolidateEndEvent : StatefulObject.EventBase
		{
		}

		protected class ProtectionEvent : WaitableEventBase
		{
			public ProtectionParameters P { get; }

			public ProtectionEvent(ProtectionParameters p)
			{
				P = p;
			}
		}

		protected class CloseEvent : StatefulObject.WaitableEventBase
		{
			public readonly BlockDeviceFile File;

			public CloseEvent(BlockDeviceFile file)
			{
				File = file;
			}
		}

		protected class DisposeEvent : StatefulObject.EventBase
		{
		}

		protected class ErrorEvent : EventBase
		{
			public Exception Error { get; }

			public ErrorEvent(Exception error)
			{
				Error = error;
			}
		}

		/// <summary>
		/// Moving to Closed releases the physical file through OnStateChanged.
		/// </summary>
		private void OnAllFilesClosed()
		{
			SetState(new Closed());

			if (ConsolidateOnClose) {
				QueueEvent(new ConsolidateBeginEvent());
			}
		}

		/// <summary>
		/// Open states are those implementing IContainerOpen: Loading, Ready and Consolidating.
		/// Entering one requires the physical file to be open already, and leaving them closes it;
		/// moving between Ready and Consolidating keeps it open.
		/// </summary>
		protected override void OnStateChanged(StatefulObject.StateBase sold, StatefulObject.StateBase snew)
		{
			base.OnStateChanged(sold, snew);

			bool isopen1 = sold is IContainerOpen;
			bool isopen2 = snew is IContainerOpen;

			if (!isopen1 && isopen2) {
				CheckPhysicalFile();
			}
			else if (isopen1 && !isopen2) {
				ClosePhysicalFile();
			}
		}

		protected override void OnEnterState(StatefulObject.StateBase snew)
		{
			base.OnEnterState(snew);

			// Each state queues the event that drives it on, so the transition chain runs as
			// separate queued steps rather than nested calls.
			switch (snew) {
				case Opening opening:
					QueueEvent(new OpenPhysicalEvent());
					break;

				case Loading loading:
					_lastfileindex = 0;
					QueueEvent(new LoadEvent());
					break;

				case Ready ready:
					// ready to process open-waiters, if any
					_openwaiters.Requeue(e => QueueEvent(e));
					break;

				case Consolidating consolidation:
					QueueEvent(new ConsolidateTriggerEvent());
					break;

				case Failed failed:
					Warning(true, "E4244-09: BDCS container " + ContainerKey.Quote() + " failed [" + failed.Error.GetType().Name + "]: " + failed.Error.Message, failed.Error);
					// Waiting open requests fail with the same error instead of staying queued.
					_openwaiters.Complete(failed.Error, null);
					break;
			}
		}

		/// <summary>
		/// Starts the Opening chain from Initial or Closed; in any other state the mount completes
		/// at once with no effect.
		/// </summary>
		private void ProcessMount(MountEvent e)
		{
			Exception error = null;

			try {
				if (State is Initial || State is Closed) {
					SetState(new Opening());
				}
			}
			finally {}

			e.Complete(error);
		}

		/// <summary>
		/// While opening or loading, the request is parked in _openwaiters and completed after
		/// Ready replays it. In Ready, OpenWork completes it itself and returns true, so it is not
		/// completed a second time here.
		/// </summary>
		private void ProcessOpen(OpenEvent e)
		{
			bool waitable = false;
			Exception error = null;

			try {
				if (State is Initial || State is Closed) {
					SetState(new Opening());
				}

				if (State is Opening || State is Loading) {
					_openwaiters.Enqueue(e);
					waitable = true;
				}
				else if (State is Ready) {
					waitable = OpenWork(e);
				}
				else {
					throw new InvalidOperationException("E4243-10: open not allowed in state [" + State + "].");
				}
			}
			catch (Exception exception) {
				error = exception;
			}

			if (!waitable) { e.Complete(error); }
		}

		/// <summary>
		/// The physical file is opened before entering Loading, because OnStateChanged checks it on
		/// entry to an open state.
		/// </summary>
		private void ProcessOpenPhysical(OpenPhysicalEvent e)
		{
			try {
				if (State is Opening) {
					OpenPhysicalFile();
					SetState(new Loading());
				}
				else {
					ReportUnhandledEvent(e);
				}
			}
			catch (Exception exception) {
				QueueEvent(new ErrorEvent(exception));
			}
		}

		private void ProcessLoad(LoadEvent e)
		{
			try {
				if (State is Loading loading) {
					Load(ValidateHeaders());
				}
				else {
					ReportUnhandledEvent(e);
				}
			}
			catch (Exception exception) {
				Warning(true, "E4243-14: BDCS container " + ContainerKey + " loading failed [" + exception.GetType().Name + "]: " + exception.Message, Log.GetStackTrace());
				QueueEvent(new ErrorEvent(exception));
			}
		}

		/// <summary>
		/// Only valid while Loading; it picks Ready, or a Consolidating run whose saved state is a
		/// new Ready.
		/// </summary>
		private void ProcessHeaders(HeadersEvent e)
		{
			if (State is Loading) {
				if (e.ShouldConsolidate && IsConsolidationEnabled) {
					SetState(new Consolidating(new Ready()));
				}
				else {
					SetState(new Ready());
				}
			}
			else {
				ReportUnhandledEvent(e);
			}
		}

		/// <summary>
		/// Reads and writes need Ready; in any other state, Consolidating included, they complete
		/// with InvalidOperationException.
		/// </summary>
		private void ProcessRead(ReadEvent e)
		{
			Exception error = null;

			try {
				if (State is Ready) {
					ReadWork(e);
				}
				else {
					throw new InvalidOperationException("E4243-17: container read fails in state [" + State + "].");
				}
			}
			catch (Exception exception) {
				error = exception;
			}

			e.Complete(error);
		}

		private void ProcessWrite(WriteEvent e)
		{
			Exception error = null;

			try {
				if (State is Ready) {
					WriteWork(e);
				}
				else {
					throw new InvalidOperationException("E4243-18: container write fails in state [" + State + "].");
				}
			}
			catch (Exception exception) {
				error = exception;
			}

			e.Complete(error);
		}

		private void ProcessConsolidateTrigger(ConsolidateTriggerEvent e)
		{
			try {
				if (State is Consolidating consolidation) {
					ConsolidateGuarded();
				}
				else {
					ReportUnhandledEvent(e);
				}
			}
			catch (Exception exception) {
				QueueEvent(new ErrorEvent(exception));
			}
		}

		/// <summary>
		/// Restores the saved state: back in Ready, OnEnterState replays waiting opens, and back in
		/// Closed the physical file is closed.
		/// </summary>
		private void ProcessConsolidateEnd(ConsolidateEndEvent e)
		{
			var consolidating = State as Consolidating;

			if (consolidating != null) {
				SetState(consolidating.Previous);
			}
			else {
				ReportUnhandledEvent(e);
			}
		}

		/// <summary>
		/// In Initial the method is stored first so the Lazy can use it if Protection has not been
		/// created yet, then the parameters are applied. In an ICanProtect state, applying may also
		/// queue a consolidation, and any other state fails.
		/// </summary>
		private void ProcessProtection(ProtectionEvent e)
		{
			Exception error = null;

			try {
				if (State is Initial) {
					_securitymethodpreset = e.P.Method;
					ProtectionApply(e);
				}
				else if (State is ICanProtect) {
					ProtectionWork(e);
				}
				else {
					throw new InvalidOperationException("E4245-06: container can not protect in state [" + State + "].");
				}
			}
			catch (Exception exception) {
				error = exception;
			}

			e.Complete(error);
		}

		private void ProcessClose(CloseEvent e)
		{
			Exception error = null;

			try {
				CloseWork(e);
			}
			catch (Exception exception) {
				error = exception;
			}

			e.Complete(error);
		}

		private void ProcessDispose(DisposeEvent e)
		{
			if (!(State is Final)) {
				SetState(new Final());
			}
		}

		private void ProcessError(ErrorEvent e)
		{
			// Only the first error is kept.
			if (State is Failed) {}
			else {
				SetState(new Failed(e.Error));
			}
		}

		#endregion

		#region Protection

		private void ProtectionWork(ProtectionEvent e)
		{
			bool shouldconsolidate = ProtectionApply(e);
			if (shouldconsolidate) {
				QueueEvent(new ConsolidateBeginEvent());
			}
		}

		/// <summary>
		/// Only a null or "add" action is accepted; the returned flag comes from Protection.Add and
		/// decides whether ProtectionWork queues a consolidation.
		/// </summary>
		private bool ProtectionApply(ProtectionEvent e)
		{
			string action = e.P.Action;
			bool shouldconsolidate = false;

			switch (action) {
				case null:
				case "add":
					shouldconsolidate |= Protection.Add(e.P);
					break;

				default:
					throw new ArgumentException("E4245-05: container protection action " + action.Quote() + " was not supported.");
			}

			return shouldconsolidate;
		}

		#endregion

		#region File-Services

		/// <summary>
		/// TEMP files get a TemporaryBlockDeviceFile, which cannot receive loaded blocks; every
		/// other kind is persistent and keeps its characteristic.
		/// </summary>
		private BlockDeviceFile CreateBlockDeviceFile(string filename, int fileindex, DeviceKind character)
		{
			switch (character) {
				case DeviceKind.TEMP:
					return new TemporaryBlockDeviceFile(this, filename, fileindex);
				default:
					return new PersistentBlockDeviceFile(this, filename, fileindex, character);
			}
		}

		private bool OpenWork(OpenEvent e)
		{
			string filename = e.FileName;
			DeviceKind character = e.Characteristics;
			BlockDeviceFile file;

			// A new name gets the next index after the highest seen, plus a FileHeader record
			// appended to the container so it is found again on reload. An existing name returns
			// the same object, provided the characteristic matches.
			if (!_filesbyname.TryGetValue(filename, out file)) {
				file = CreateBlockDeviceFile(filename, ++_lastfileindex, character);
				_filesbyindex.Add(file.FileIndex, file);
				_filesbyname.Add(filename, file);
				WriteBlock(new FileHeader(file.FileIndex, filename, character));
				Trace(Verbose, "M4225-14: BDCS file #" + file.FileIndex.ToString() + " name " + filename.Quote() + " created.");
			}
			else {
				Check(character == file.Characteristic, "E4225-13: attempt to open file with difference characteristics.");
			}

			e.Result = file;
			e.Complete(null);
			return true;
		}

		/// <summary>
		/// The file must be the exact instance registered under its index; both dictionaries drop
		/// it, and closing the last one closes the container.
		/// </summary>
		private void CloseWork(CloseEvent e)
		{
			var file = e.File;
			BlockDeviceFile registered;

			_filesbyindex.TryGetValue(file.FileIndex, out registered);
			Check(ReferenceEquals(file, registered), "E4243-09: file does not belong to container.");

			_filesbyindex.Remove(file.FileIndex);
			_filesbyname.Remove(file.Name);

			if (_filesbyindex.Count == 0) {
				OnAllFilesClosed();
			}
		}

		private void ReadWork(ReadEvent e)
		{
			ReadIO(e.IO, e.Data);
			TraceRead(e.File, e.Data);
		}

		/// <summary>
		/// CP plus HeaderLength reaches the block's payload, then FileOffset minus LBA is added: CP
		/// 0x200, HeaderLength 0x18, LBA 0x4000 and FileOffset 0x4010 give 0x228.
		/// </summary>
		private void ReadIO(IOParameters io, DataBlock data)
		{
			Check(IsProcessing);
			UnderlayStream.Position = data.CP + data.HeaderLength + (io.FileOffset - data.LBA);
			BlockDeviceFOP.Read(UnderlayStream, io);
		}

		/// <summary>
		/// When BufferPtr is set, io.Length unmanaged bytes are copied into a new array; otherwise
		/// io.Buffer is used as is. TS rises by one per write in this container instance.
		/// </summary>
		private void WriteWork(WriteEvent e)
		{
			byte[] buffer;
			IOParameters io = e.IO;
			BlockDeviceFile file = e.File;

			if (IntPtr.Zero != io.BufferPtr) {
				buffer = new byte[io.Length];
				Marshal.Copy(io.BufferPtr, buffer, 0, io.Length);
			}
			else {
				buffer = io.Buffer;
			}

			var data = new DataBlock {
				FileIndex = file.FileIndex,
				Length = io.Length,
				LBA = io.FileOffset,
				TS = ++_lastblockts
			};

			TraceWrite(file, data, buffer);
			WriteBlock(data, buffer);
			e.Result = data;
		}

		/// <summary>
		/// Appends at the end of UnderlayStream, through the protected stream when one is open, and
		/// flushes at once.
		/// </summary>
		private void WriteBlock(BlockHeader block, byte[] data = null)
		{
			Check(IsProcessing);
			UnderlayStream.Seek(0, SeekOrigin.End);
			BlockSerializer.Serialize(UnderlayStream, block, data);
			UnderlayStream.Flush();

			if (ShowBlockWrite) {
				Log.Create(LogSeverity.network)
					.WithHeader("M4193-14: <==== " + (UnderlayStream is ProtectedFileStream ? "$" : "@") 
						+ block.CP.ToString("X8") + " [" + block + "] " + data?.Length.ToString() 
						+ " (" + UnderlayStream.Position.ToString() + ")")
					.WithFormattedData(block)
					.Submit();
			}
		}

		private IEnumerable<BlockDeviceFile> GetFiles()
		{
			return _filesbyindex.Values;
		}

		#endregion

		#region Public-Interface

		/// <summary>
		/// True from the constructor; set it false before mounting to require an existing file.
		/// </summary>
		public bool CreateIf { get; set; }
		public bool ConsolidateOnClose { get { return false; } }

		/// <summary>
		/// A secure one-way key that can be used to identify the container externally.
		/// </summary>
		public string ContainerKey { get; }

		/// <summary>
		/// Enumerates all open files.
		/// </summary>
		public IEnumerable<BlockDeviceFile> Files { get { return GetFiles(); } }

		/// <summary>
		/// Each public method queues an event and blocks in WaitAndValidate until the handler
		/// completes it.
		/// </summary>
		public void Mount()
		{
			QueueEvent(new MountEvent()).WaitAndValidate();
		}

		public BlockDeviceFile Open(string filename, DeviceKind character = DeviceKind.DATA)
		{
			return QueueEvent(new OpenEvent(filename, character)).WaitAndValidate().Result;
		}

		public void Close(BlockDeviceFile file)
		{
			QueueEvent(new CloseEvent(file)).WaitAndValidate();
		}

		/// <summary>
		/// The data block must belong to the given file.
		/// </summary>
		public void Read(BlockDeviceFile file, IOParameters io, DataBlock data)
		{
			Check(file.FileIndex == data.FileIndex);
			QueueEvent(new ReadEvent(file, io, data)).WaitAndValidate();
		}

		public DataBlock Write(BlockDeviceFile file, IOParameters p)
		{
			return QueueEvent(new WriteEvent(file, p)).WaitAndValidate().Result;
		}

		public void Consolidate()
		{
			QueueEvent(new ConsolidateBeginEvent()).WaitAndValidate();
		}

		public void SetProtection(ProtectionParameters pp)
		{
			pp = pp ?? throw new ArgumentNullException("pp");
			QueueEvent(new ProtectionEvent(pp)).WaitAndValidate();
		}

		#endregion

		/// <summary>
		/// Once a verification record has opened _protectedstream, all record I/O goes through it
		/// instead of the raw file; the Check limits use to event processing.
		/// </summary>
		protected Stream UnderlayStream
		{
			get {
				Check(IsProcessing);
				return (Stream)_protectedstream ?? _physicalfile;
			}
		}

		protected bool IsProtectedStream => _protectedstream != null;

		#region Data

		/// <summary>
		/// Kept in step: LoadFileHeader and OpenWork add to both dictionaries, and CloseWork
		/// removes from both.
		/// </summary>
		private readonly Dictionary<int, BlockDeviceFile> _filesbyindex;
		private readonly Dictionary<string, BlockDeviceFile> _filesbyname;
		/// <summary>
		/// Highest file index known; reset on entering Loading and raised by Load and OpenWork.
		/// </summary>
		private int _lastfileindex = 0;
		/// <summary>
		/// Per-instance write counter stored in DataBlock.TS.
		/// </summary>
		private int _lastblockts = 0;
		/// <summary>
		/// Open requests received before Ready; replayed on Ready or failed on entering Failed.
		/// </summary>
		private readonly WaitableEventQueue<OpenEvent> _openwaiters;

		/// <summary>
		/// Physical path to a file that in -principle- be accessible on a local drive.
		/// </summary>
		public string PhysicalPath { get; }
		internal ContainerProtection Protection => _protection.Value;
		protected int ID { get; }
		private readonly Lazy<ContainerProtection> _protection;
		private FileStream _physicalfile = null;
		private ProtectedFileStream _protectedstream = null;
		/// <summary>
		/// Set by ProcessProtection only while Initial, and read by ValidateProtection.
		/// </summary>
		private string _securitymethodpreset = null;
		/// <summary>
		/// Shared by all containers so that each ID differs.
		/// </summary>
		private static int _idseed = 0;

		public bool IsOpen => State is IContainerOpen;
		public bool IsProtected => Protection.IsEnabled;
		public bool IsConsolidationEnabled => false;
		#endregion
	}
}
