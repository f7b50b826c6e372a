using System;

namespace DRATAVEL.Replication.Data
{
  /// <summary>
  /// Represents the storage entity header (i.e., replication table row identifier)for subsequent replication records.
  /// </summary>
  public class ReplicationHeader : ReplicationFrameRecord
  {
    /// <summary>
    /// Gets or sets the storage key of the storage repository.
    /// </summary>
    public byte[] StorageKey;

    /// <summary>
    /// Gets or sets the replication index for this header frame. Successive frames
    /// increase by 1.  This is a unique identifier for the origin storage replication
    /// repository.
    /// </summary>
    public int RID;

    /// <summary>
    /// Gets or sets a value indicating whether the header marking this backup file is actually
    /// an effective and in fact being used for replication; otherwise the backup file is in
    /// fact a file that is nullified and has been superseded by a more recent file.
    /// </summary>
    public bool IsEffective;
   
    /// <summary>
    /// Gets or sets a value indicating whether the header is the first header in the index; i.e., 
    /// has the lowest index of all headers in the archive.
    /// </summary>
    public bool IsFirstHeader;

    /// <summary>
    /// Gets or sets the replication time stamp of the header frame. This is the lower inclusive boundary
    /// of any time stamps that this stream's trailer will encompass.
    /// </summary>
    public DateTime AfterRTS;

    /// <summary>
    /// Gets or sets the length of the content data associated with the current replication frame.
    /// </summary>
    public long FrameContentLength;

    /// <summary>
    /// Gets or sets the (redundant with trailer) replication time stamp of the last data returned up to this point
    /// by this backup stream.  This is only a useful value when the replication stream is finished.
    /// </summary>
    public DateTime LastRTS;

    /// <summary>
    /// Gets or sets the SHA1 hash of the entire replicated content for the entire frame.  
    /// </summary>
    public byte[] FrameContentChecksum;

    /// <summary>
    /// Gets or sets the number of header records to be encountered; i.e., used or consumed instances of this data item in this replication stream.
    /// </summary>
    public int NumberOfHeaderRecords;
  }

}
