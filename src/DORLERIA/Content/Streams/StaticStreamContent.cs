using System;
using System.Collections.Generic;
using System.IO;
using DORLERIA.Interfaces;

namespace DORLERIA.Content.Streams
{
    /// <summary>
    /// Stream content known by its digest, size and source string (a locator, or a short
    /// reference such as "d &lt;base32&gt;"). GetContent opens it through its content source or
    /// the selected repository; locator sources are opened by DORLERIAStreamFactory.OpenFile.
    /// </summary>
    public class StaticStreamContent : IStreamContent, IStaticStreamContent
    {
        private readonly HashSet<object> _pins = new HashSet<object>();

        public byte[] OriginalDigest { get; }
        public long? FileSize { get; }
        public string Source { get; }
        public bool IsAggregated { get; }
        public bool IsDynamic => false;
        public object SelectedRepository { get; private set; }
        public IDynamicContentSource ContentSource { get; private set; }

        public StaticStreamContent(byte[] digest, long? filesize, string source, bool isaggregate)
        {
            OriginalDigest = digest;
            FileSize = filesize;
            Source = source;
            IsAggregated = isaggregate;
        }

        /// <summary>Copies another static content (its content source included).</summary>
        public StaticStreamContent(IStaticStreamContent original)
            : this(original.OriginalDigest, original.FileSize, original.Source, original.IsAggregated)
        {
            ContentSource = original.ContentSource;
        }

        /// <summary>Sets the file system that opens this content; returns this content.</summary>
        public StaticStreamContent WithContentSource(IDynamicContentSource source)
        {
            ContentSource = source;
            return this;
        }

        public byte[] CalculateDigest()
        {
            return OriginalDigest;
        }

        public Stream GetContent()
        {
            if (ContentSource != null)
            {
                return ContentSource.OpenContent(this);
            }

            if (SelectedRepository is IStreamRepository repository && OriginalDigest != null)
            {
                return repository.Get(OriginalDigest);
            }

            throw new InvalidOperationException("E4384-12: stream content [" + this + "] has no source to read from.");
        }

        public bool Pin(object requestor)
        {
            lock (_pins)
            {
                return _pins.Add(requestor);
            }
        }

        public bool UnPin(object requestor)
        {
            lock (_pins)
            {
                return _pins.Remove(requestor);
            }
        }

        public void SetSelectedRepository(object argument)
        {
            SelectedRepository = argument;
        }

        public override string ToString()
        {
            return "static-content:" + (OriginalDigest == null ? "-" : Common.DigestFormatter.To7String(OriginalDigest)) + ":" + FileSize;
        }
    }
}
