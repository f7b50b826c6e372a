/*
 * Keeps an account's chain of blocks in memory together with the running per-unit balance of their
 * records. AddBlock is the only method that adds blocks: it takes the lock through a BlockContext,
 * accepts the first block as the account's manifest block and every later block only when its
 * Previous digest equals the last block's ID, then stores it and passes its records to the
 * BalanceAccumulator. The BookState moves from Initial to FirstBlock after the first block; a
 * failed Check throws AccountValidationException, and disposing the BlockContext releases the
 * lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;

using Common;

using MIBEVIA.Data;
using MIBEVIA.Data.Credentials;
using MIBEVIA.Exceptions;
using MIBEVIA.Diagnostics;
using MIBEVIA.Data.Abstract;
using MIBEVIA.Converters;

using Serialization.BER;

namespace MIBEVIA.Services
{
  /// <summary>
  /// Records amounts and controls that 
  /// there are always sufficient amounts.
  /// </summary>
  public class AccountBook
  {
    /// <summary>
    /// Guards the block list, the last entry, the accumulator and Context; taken by BlockContext
    /// and by GetBalance.
    /// </summary>
    private readonly object _syncroot = new object();
    private readonly List<BlockEntry> _blocks = new List<BlockEntry>();
    private readonly BalanceAccumulator _accumulator;

    private ManifestRecord _manifest; 
    /// <summary>
    /// Most recently inserted entry; its ID is what the next block's Previous must equal.
    /// </summary>
    private BlockEntry _lastentry;

    public AccountBook()
    {
      State = new Initial();
      _accumulator = new BalanceAccumulator();
    }

    private bool ShowState => ClassTrace.IsTraceEnabled(typeof(AccountBookStateTraceFlag));

    private bool ShowBlocks => ClassTrace.IsTraceEnabled(typeof(AccountBookBlocksTraceFlag));

    private bool ShowVerbose => ClassTrace.IsTraceEnabled(typeof(AccountBookVerboseTraceFlag));

    public override string ToString() => GetType().Name;

    protected void Trace(bool condition, string message, params object[] data)
    {
      if (condition) { Log.Create(LogSeverity.network).WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit(); }
    }

    /// <summary>
    /// When no message is given, the exception names the caller's source file and position, read
    /// from the stack frame one above this method.
    /// </summary>
    protected void Check(bool condition, string message = null)
    {
      if (!condition)
      {
        var frame = new System.Diagnostics.StackTrace(fNeedFileInfo:true).GetFrame(1);
        message = message ?? "E4568-08: account-book CHECK failed:\n" + frame.GetFileName() + "(" + frame.GetFileLineNumber().ToString() + ")";
        throw new AccountValidationException(message);
      }
    }

    private void ContextEnter(BlockContext context)
    {
      Monitor.Enter(_syncroot);
      Context = context;
    }

    private void ContextExit(BlockContext context)
    {
      // Monitor.Exit on a lock the current thread does not hold throws
      // SynchronizationLockException; this check avoids that.
      if (Monitor.IsEntered(_syncroot))
      {
        Context = null;
        Monitor.Exit(_syncroot);
      }
    }

    public PublicKey AccountPublicKey { get; private set; }

    public bool CanTransfer => IsManifestAvailable;

    private BlockContext Context { get; set; }

    public bool IsManifestAvailable => _manifest != null;

    public bool HasUnsavedBlocks => _blocks.Any(b => !b.IsPersisted);

    public long LastSequence { get { return _lastentry?.Block?.Sequence ?? 0; } }

    public byte[] LastBlockID { get { return _lastentry?.ID; } }

    protected Block LastBlock { get { return _lastentry?.Block; } }
 
    protected BookState State { get; private set; }

    public void AddBlock(Block block, bool ispersisted)
    {
      using (new BlockContext(this, ispersisted))
      {
        Trace(ShowBlocks, "M4569-04: block #" + block.Sequence + " [" + block.Records?.ToSeparatorList() + "]" + (ispersisted ? " loading" : " adding") + " ...", block.ToDebugString());

        // Only the very first block goes through AcceptFirstBlock; once the state has left
        // Initial, every later block must chain to the last one.
        if(State is Initial)
        {
          AcceptFirstBlock(block);
          // Set only after acceptance, so a first block that throws during acceptance leaves the
          // state at Initial.
          SetState(new FirstBlock());
        }
        else
        {
          AcceptSubsequentBlock (block);
        }
      }
    }

    public IEnumerable<Amount> GetBalance()
    {
      // Clone is called under the lock because Amounts reads the live dictionary each time it is
      // enumerated.
      lock (_syncroot) { return _accumulator.Amounts.Clone(); }
    }

    /// <summary>
    /// Returns the blocks that match the filter.
    /// </summary>
    /// <param name="filter">optional filter for blocks</param>
    /// <returns>non-null collection with matching blocks</returns>
    public List<IBlockInfo> GetBlocks(Func<IBlockInfo,bool> filter = null)
    {
      filter = filter ?? (b => true);
      List<IBlockInfo> result;
      // This context only takes the lock while the list is filtered; nothing is inserted, so its
      // persisted flag has no effect.
      using (new BlockContext(this, false))
      {
        result = _blocks.Where(filter).ToList(); 
      }
      return result;
    }

    public void SetPersisted(IEnumerable<IBlockInfo> infos)
    {
      foreach(BlockEntry entry in infos.OfType<BlockEntry>()) { entry.SetPersisted(); }
    }
 
    private void SetState(BookState snew)
    {
      // State changes are allowed only inside a BlockContext, that is during AddBlock with the
      // lock held.
      Check(Monitor.IsEntered(_syncroot));
      Check(Context != null);
      Trace(ShowState, "M5065-20: state [" + State.ToString().PadRight(30) + "] ----> [" + snew + "] ...");
      State = snew;
    }

    private void AcceptFirstBlock(Block block)
    {
      Check(block.Previous == null);
      Check(block.Sequence == 0);
      // A first block must hold exactly one record, which must be the manifest with a public key.
      Check(1 == block.Records?.Count);

      ManifestRecord manifest = block.Records.OfType<ManifestRecord>().TheOneAndOnly(); // only one manifest record is allowed
      Check(manifest.PublicKey != null, "E4569-05: account public-key required.");

      // The block ID is its to-be-signed hash, computed with an empty record array; the next
      // block's Previous must equal it.
      byte[] blockid = block.GetBlockTBSHash(new Record[0]);

      AccountPublicKey = ValidateAccountPublicKey(manifest.PublicKey);
      _manifest = manifest;

      InsertBlock(block, blockid);
    }

    private void AcceptSubsequentBlock(Block block)
    {
      Check(LastBlockID != null);
      Check(block.Previous != null, "E4570-03: previous block digest required.");
      // Links the chain: Previous must equal the ID of the last inserted block, byte for byte.
      Check(ByteArrayComparer.CompareS(LastBlockID, block.Previous) == 0);

      byte[] blockid = block.GetBlockTBSHash(new Record[0]);
      Trace(ShowBlocks, $"M4570-02: block {DigestFormatter.To20String(blockid)} to be signed:", block.ToDebugString());

      InsertBlock(block, blockid);
    }

    private void InsertBlock(Block block, byte[] tbsdigest)
    {
      // The persisted flag comes from the BlockContext opened by AddBlock, so blocks loaded from
      // storage are not counted by HasUnsavedBlocks.
      BlockEntry entry = new BlockEntry(block, Context.IsPersisted, tbsdigest);
      _blocks.Add(entry);
      _lastentry = entry;
      _accumulator.WithRecords(block.Records);
    }

    private PublicKey ValidateAccountPublicKey(CredentialData cdata)
    {
      PublicKey result = ExtractPublicKey(cdata);
      Trace(ShowVerbose, $"M4570-05: found public-key ({result.EncodedKeyValue.Oid.Value}):", BERNode.Parse(result.EncodedKeyValue.RawData).ToPrettyString());
      return result;
    }

    private PublicKey ExtractPublicKey(CredentialData cdata)
    {
      switch (cdata)
      {
        // Only X509 credentials are supported; the public key is taken from the certificate built
        // from their content.
        case X509CredentialData b: return new X509Certificate2(b.Content).PublicKey;
        default: throw new NotSupportedException("E4570-04: credential [" + cdata + "] was not supported.");
      }
    }

    protected abstract class BookState
    {
      public override string ToString() => GetType().Name;
    }

    private class Initial : BookState { }

    private class FirstBlock : BookState { }

    private class BlockEntry : IBlockInfo
    {
      public Block Block { get; }

      public bool IsPersisted { get; private set; }

      public byte[] ID { get; }

      /// <summary>
      /// Never null: a block without records yields an empty array.
      /// </summary>
      public IEnumerable<Record> Records { get { IEnumerable<Record> records = Block.Records; return records ?? new Record[0]; } }

      public BlockEntry(Block block, bool ispersisted, byte[] tbsdigest) { Block = block; IsPersisted = ispersisted; ID = tbsdigest; }
      
      public void SetPersisted() { if (!IsPersisted) IsPersisted = true; }
      
      public IEnumerable<T> GetAttributes<T>()
      {
        var list = Block.Attributes;
        if(list != null)
        {
          foreach (T item in list.OfType<T>()) { yield return item; }
        }
      }
    }

    /// <summary>
    /// Takes the book's lock and sets its Context on construction and releases both on Dispose;
    /// used in using blocks so an exception still frees the lock.
    /// </summary>
    private sealed class BlockContext : IDisposable
    {
      public AccountBook Parent { get; }

      public bool IsPersisted { get; }

      public BlockContext(AccountBook parent, bool ispersisted)
      {
        Parent = parent;
        IsPersisted = ispersisted;
        Parent.ContextEnter(this);
      }

      public void Dispose()
      {
        Parent.ContextExit(this);
      }
    }
  }
}
