using System;
using System.IO;
using System.Threading.Tasks;

namespace DRATAVEL.Replication.Targets
{
  /// <summary>
  /// Provides an implementation of a target container that stores the replicated
  /// data in a file in a local volume.
  /// </summary>
  public class FileReplicationContainer : IReplicationTarget, IReplicationSource
  {
    /// <summary>
    /// Gets or sets a function that creates and returns
    /// a stream that represents the content data for a given
    /// content digest.
    /// </summary>
    public Func<byte[], Task<Stream>> ContentSource { get; }

    /// <summary>
    /// Gets or sets a function that creates and returns
    /// a stream for presumably content data that is to be
    /// stored or copied.
    /// </summary>
    public Func<Stream, Task<byte[]>> ContentDestination { get; }

    /// <inheritdoc/>
    public string LocalPath { get; }

    /// <summary>
    /// Gets a value indicating whether content is included; always <c>true</c>.
    /// </summary>
    public bool IncludeContent => true;

    /// <summary>
    /// Creates a new instance of the file replication container as a source.
    /// </summary>
    /// <param name="uri">The local file URI for the backup file as a source.</param>
    /// <param name="contentsource">A function that produces a stream for a given content to read.</param>
    public FileReplicationContainer(Uri uri, Func<byte[], Task<Stream>> contentsource)
    {
      // Only the local file path is kept, so the URI must be a file URI; other schemes give a path
      // this container cannot open.
      this.LocalPath = uri.LocalPath;
      // A container built here has no content destination; a container from the other constructor
      // has no content source.
      this.ContentSource = contentsource;
    }

    /// <summary>
    /// Creates a new instance of the file replication container as a source or destination.
    /// </summary>
    /// <param name="uri">The local file URI for the backup file as a source.</param>
    /// <param name="contentdestination">A function that produces a stream answer for a given content to be stored.</param>
    public FileReplicationContainer(Uri uri, Func<Stream, Task<byte[]>> contentdestination)
    {
      this.LocalPath = uri.LocalPath;
      this.ContentDestination = contentdestination;
    }

    /// <inheritdoc/>
    public async Task Write(ReplicationReadResult repldata)
    {
      // The backup file pulls content through ContentSource; on a container built with a
      // destination this is null.
      var bup = new CUBE4711BackupFile
      {
        ContentSource = this.ContentSource,
        IncludeContent = this.IncludeContent,
      };

      // The backup file is disposed even when Open or Write throws, which releases the file
      // handle.
      using (bup)
      {
        await bup.Open(this.LocalPath);
        await bup.Write(repldata);
      }
    }

    /// <inheritdoc/>
    public async Task<ReplicationWriteParameters> Read()
    {
      // Reading needs no content source; content comes back inside the returned records.
      var bup = new CUBE4711BackupFile();

      using (bup)
      {
        await bup.Open(this.LocalPath);
        // The awaited result is returned before the file is disposed.
        return await bup.GetRecords();
      }
    }

  }
}
