/*
 * Applies a change set to the local disk in a fixed order. BeforeWrite reports each stream content
 * of the change set as initial work, so a progress display knows the totals up front. WriteRecurse
 * then walks the element tree, creating directories and deleting entries at once while queuing
 * file writes; ProcessQueue copies the queued files, and AfterWrite finally sets directory
 * last-write times, which wait until the end because writing files inside a directory changes its
 * time. Every target path comes from the namespace's GetLocalPath, so it stays inside the base
 * directory.
 */
using DORLERIA.Changes;
using DORLERIA.Content;
using DORLERIA.Extensions;
using DORLERIA.FileSystems;
using DORLERIA.Interfaces;
using Common;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace DORLERIA.Local
{
    /// <summary>
    /// Implements a transactional write to the local file system.
    /// </summary>
    internal class LocalFileSystemWriteContext : IDisposable
    {
        private readonly LocalFileSystemNamespace _parent;
        private readonly ITransferContext _tc;
        private readonly ChangeSet _cset;

        /// <summary>
        /// File writes collected during the walk, so every directory exists before any content is
        /// copied.
        /// </summary>
        private readonly Queue<TransferItem> _transferqueue;
        /// <summary>
        /// Directory last-write times to apply in AfterWrite; an entry is added only after a
        /// directory's children are walked, so inner directories come before their parents.
        /// </summary>
        private readonly Queue<DirectoryTime> _dtqueue;


        // allocate TransferBufferSize bytes for transfer buffer
        public const int TransferBufferSize = 256 * 1024;                     // maximum size of the buffer to be allocated
        /// <summary>
        /// With a value of 1, ProcessQueue copies one file at a time; a higher value would run
        /// CopyContent and the transfer context's ReportWork on several threads at once.
        /// </summary>
        public const int MaximumParallelism = 1;                        // the maximum number of parallel transfers

        private class TransferItem
        {
            public readonly string LocalPath;
            public readonly Change Change;

            public TransferItem(Change c, string path)
            {
                this.Change = c;
                this.LocalPath = path;
            }
        }

        private class DirectoryTime
        {
            public readonly string LocalPath;
            public readonly DateTime Time;

            public DirectoryTime(string localPath, DateTime time)
            {
                LocalPath = localPath;
                Time = time;
            }
        }

        public LocalFileSystemWriteContext(LocalFileSystemNamespace parent, ChangeSet cset, ITransferContext tc)
        {
            _parent = parent;
            _cset = cset;
            _tc = tc;

            _transferqueue = new Queue<TransferItem>();
            _dtqueue = new Queue<DirectoryTime>();
        }

        public override string ToString()
        {
            return "LFSWC";
        }

        [System.Diagnostics.Conditional("VERBOSE")]
        private void Trace(string format, params object[] args)
        {
            Log.Network("[" + this + "] " + format, args);
        }

        private void Warning(string message) => Log.Warning("{0}", message);

        public void Dispose()
        {
        }

        public void Execute()
        {
            BeforeWrite();

            // An unsupported element kind throws during the walk, after earlier directories and
            // deletes are already on disk and before any queued file is copied.
            WriteRecurse(_cset, new String[0]);
            ProcessQueue();

            AfterWrite();
        }

        protected virtual void BeforeWrite()
        {
            // collect every content item in the change set and update progress bar
            if (_tc != null)
            {
                var scs = _cset.ExtractStreamContents();
                foreach (var sc in scs)
                {
                    // Each report carries the content's FileSize as TotalBytes, or 0 when the size
                    // is unknown.
                    _tc.ReportWork(this.CreateWork(TransferStatus.initial, sc));
                }
            }
        }

        protected virtual void CopyContent(IStreamContent sc, Stream content, string localpath)
        {
            Stream s;
            TransferWork work = new TransferWork();
            work.Context = sc;
            work.Status = TransferStatus.progress;

            using (s = File.Create(localpath))
            {
                // The copy runs for exactly the reported length, so the stream must support
                // Length; a read that returns 0 before that many bytes have arrived raises
                // EndOfStreamException.
                var length = content.Length;
                var buffer = AllocateTransferBuffer(length);
                while (length > 0)
                {
                    int r = content.Read(buffer, 0, buffer.Length);
                    if (0 < r)
                    {
                        s.Write(buffer, 0, r);

                        // notify about progress
                        work.CompleteBytes = r;
                        // Each report carries only this chunk's byte count, not a running total: a
                        // 600 KiB file copied with a 256 KiB buffer reports 262144, 262144 and
                        // 90112.
                        length -= r;

                        _tc?.ReportWork(work);
                    }
                    else
                    {
                        throw new EndOfStreamException("content stream ended before its reported length.");
                    }
                }

            }

            // notify that work is completed
            work.Status = TransferStatus.completed;
            // The completion report adds no bytes and only changes the status. A zero-length
            // content skips the loop, leaving an empty file and this single report.
            work.CompleteBytes = 0;

            _tc?.ReportWork(work);
        }

        private byte[] AllocateTransferBuffer(long contentlength)
        {
            int buffersize;
            // The buffer is never larger than the content: 1000 bytes get a 1000-byte buffer, 10
            // MB get 262144 bytes, and zero length gives an empty buffer that the copy loop never
            // uses.
            buffersize = contentlength < TransferBufferSize ? (int)contentlength : TransferBufferSize;
            return new byte[buffersize];
        }

        protected virtual void AfterWrite()
        {
            // A failure here is only a warning, because the content is already written and only
            // the timestamp is lost.
            while (_dtqueue.Any())
            {
                var item = _dtqueue.Dequeue();
                try
                {
                    Directory.SetLastWriteTimeUtc(item.LocalPath, item.Time);
                }
                catch (Exception e)
                {
                    Common.Log.Warning("W2281-01: LFS failed to set last-write time on {0}:\n{1}", item.LocalPath.Quote(), e.ToSummaryString());
                }
            }
        }

        private TransferWork CreateWork(TransferStatus status, IStreamContent content)
        {
            var work = new TransferWork()
            {
                Status = status,
                Context = content,
                TotalBytes = content.FileSize ?? 0
            };

            return work;
        }

        private void WriteRecurse(IChangeContainer cset, IEnumerable<string> path)
        {
            foreach (Change c in cset.Elements)
            {
                switch (c.Kind)
                {
                    case Template.file:
                        WriteFile(path, c);
                        break;
                    case Template.directory:
                        WriteDirectory(path, c);
                        break;
                    case Template.delete:
                        Delete(path, c);
                        break;
                    case Template.attribute:
                        // Attribute elements have no counterpart on disk, so they are skipped with
                        // a warning.
                        Warning("W2744-02: native file-system driver has ignored attribute-element " + c.Name.Quote() + ".");
                        break;
                    case Template.any:
                        // Template.any creates a directory only when nothing exists at the path;
                        // an existing file or directory is left as is, including its creation
                        // time, but its children are still processed and its change time is still
                        // queued.
                        WriteDirectory(path, c, mayexist: true);
                        break;
                    default:
                        throw new NotSupportedException("E2122-18: change kind " + c.Kind + " is not supported.");
                }
            }
        }

        private void WriteDirectory(IEnumerable<string> path, Change c, bool mayexist = false)
        {
            path = path.Concat(new[] { c.Name });
            string localpath = _parent.GetLocalPath(path);

            if (mayexist && (Directory.Exists(localpath) || File.Exists(localpath)))
            {
                // object can remain unchanged
            }
            else
            {
                // create directory, error if a conflicting file system object was found.
                if (!Directory.Exists(localpath))
                {
                    Directory.CreateDirectory(localpath);
                }

                // must set attributes here to avoid modifications later in the recursion
                if (c.R.Incarnation != null)
                {
                    Directory.SetCreationTimeUtc(localpath, c.R.Incarnation.Value);
                }
            }

            // The recursion receives the extended path, so child names resolve under this
            // directory.
            WriteRecurse(c, path);

            // must wait until after sub-objects have been written to set the time right on the local system
            if (c.R.ChangeTime != null)
            {
                _dtqueue.Enqueue(new DirectoryTime(localpath, (DateTime)c.R.ChangeTime));
            }
        }

        private void WriteFile(IEnumerable<string> path, Change c)
        {
            string localpath;

            path = path.Concat(new[] { c.Name });
            localpath = _parent.GetLocalPath(path);
            // Only the path and the change are recorded here; the content is opened and copied
            // later by ProcessQueue.
            _transferqueue.Enqueue(new TransferItem(c, localpath));
        }


        private void Delete(IEnumerable<string> path, Change c)
        {
            string localpath;

            path = path.Concat(new[] { c.Name });
            localpath = _parent.GetLocalPath(path);

            // A directory is deleted with all of its contents, and a path that does not exist is
            // left alone, so repeated deletes succeed. Any failure is logged and rethrown, which
            // stops the write.
            try
            {
                if (Directory.Exists(localpath))
                {
                    Directory.Delete(localpath, true);
                }
                else if (File.Exists(localpath))
                {
                    File.Delete(localpath);
                }
                else
                {
                    // nothing to be done
                }
            }
            catch (Exception e)
            {
                Log.Warning("E2978-05: delete operation failed:\n{0}", e.ToSummaryString());
                throw e;
            }
        }

        private Stream GetContent(Change c, out IStreamContent content)
        {
            // Only IStreamContent can be copied to disk; the stream is resolved through the
            // namespace with the change set's repository, so ContentResolution handlers can supply
            // it.
            if (c.Content is IStreamContent)
            {
                content = (IStreamContent)c.Content;
                return _parent.GetContent(content, _cset.Repository);
            }
            else
            {
                throw new NotSupportedException("E2123-05: cannot make a stream out of a [" + c.Content + "].");
            }
        }

        private void ProcessQueue()
        {
            // The queue is copied to an array to give Parallel.For indexed access, and an
            // exception from any item reaches the caller wrapped in an AggregateException.
            TransferItem[] items = _transferqueue.ToArray();

            ParallelOptions po = new ParallelOptions();
            po.MaxDegreeOfParallelism = MaximumParallelism;

            Parallel.For(0, items.Length, po, index =>
            {
                WriteFileWork(items[index]);
            });

            _transferqueue.Clear();
        }

        private void WriteFileWork(TransferItem item)
        {
            Stream content;
            Change c = item.Change;
            IStreamContent sc;

            // local path and change request
            string localpath = item.LocalPath;

            // obtain content stream
            using (var dc = new DisposalContext())
            using (content = this.GetContent(c, out sc))
            {
                // transfer bytes from content to local file
                CopyContent(sc, content, localpath);
            }

            // must write directory attributes after changing the last write time.
            // (writing to the directory seems to change the write time)
            if (c.R.Incarnation != null)
            {
                Directory.SetCreationTimeUtc(localpath, (DateTime)c.R.Incarnation);
            }

            // The last-write time is set after the using block has closed the file, because the
            // copy itself would otherwise overwrite it.
            if (c.ChangeTime != null)
            {
                File.SetLastWriteTimeUtc(localpath, (DateTime)c.ChangeTime);
            }
        }
    }
}
