/*
 * Exposes content that a stream locator identifies as stream content: the digest, size, source
 * text and repository are all read from the locator. GetContent opens the bytes through the
 * optional dynamic content source or, when none was given, directly from the locator as a
 * DORLERIAStream. Pinning, repository selection, Close and Dispose do nothing, so the caller must
 * dispose the returned stream.
 */
using DORLERIA.Streams;
using System;
using System.IO;
using Common;

namespace DORLERIA.FileSystems
{
    public class DORLERIA4260Content : IStreamContent, IDynamicStreamContent, IDisposable
    {
        public IStreamLocator Locator { get; }

        protected DORLERIA.Content.IDynamicContentSource FS { get; }

        public byte[] OriginalDigest => this.Locator.ContentKey;
        public long? FileSize => this.Locator.ContentLength;
        public string Source => this.Locator.ToSourceString();
        public bool IsAggregated => false;
        public bool IsDynamic => false;

        public object SelectedRepository => this.Locator.Repository;

        public DORLERIA.Content.IDynamicContentSource ContentSource => FS;


        public DORLERIA4260Content(DORLERIA.Content.IDynamicContentSource fs, IStreamLocator locator)
        {
            this.FS = fs;
            // The locator is required because every property reads from it; the content source may
            // be null, which only changes how GetContent opens the stream.
            this.Locator = locator ?? throw new ArgumentNullException(nameof(locator));
        }

        public override string ToString() => this.GetType().Name;

        protected void Trace(bool condition, string message, params object[] data)
        {
            if (condition)
                Common.Log.CreateDebug().WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
        }

        // obtain a digest covering the entire stream content
        public byte[] CalculateDigest() => this.OriginalDigest;

        /// <summary>
        /// Pin and UnPin keep no count and always report success, so callers can pair them freely.
        /// </summary>
        public bool Pin(object requestor)
        {
            this.Trace(false, "M4260-24: PIN");
            return true;
        }

        public void SetSelectedRepository(object argument)
        {
            // ignored
        }

        public bool UnPin(object requestor)
        {
            this.Trace(false, "M4260-24: UNPIN");
            return true;
        }

        public Stream GetContent()
        {
            Stream s;
            if (this.FS != null)
            {
                s = this.FS.OpenContent(this);
            }
            else
            {
                s = new DORLERIAStream(this.Locator, true, null);
            }

            return s;
        }

        public void Close()
        {
        }

        public void Dispose()
        {
        }
    }
}
