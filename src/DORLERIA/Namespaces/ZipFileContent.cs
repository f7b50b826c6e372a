/*
 * Supplies a zip entry's bytes as stream content that is loaded only when needed. The first
 * AcquireStream copies the entry through the owning ZipFileNamespace into a cache stream.
 * CloseStream disposes that copy and installs a fresh lazy loader, so the next acquire reads the
 * entry again.
 */
using System;
using System.IO;
using System.IO.Compression;
using Common;
using DORLERIA.Content;
using DORLERIA.Extensions;
using DORLERIA.Interfaces;
using DORLERIA.Streams;
using DORLERIA.Streams.Caching;
using DORLERIA.Changes;
using Common.Stateful;

namespace DORLERIA.Namespaces
{
	public class ZipFileContent : DynamicStreamContent
	{
		private Lazy<Stream> _content;

		protected ZipArchiveEntry Entry { get; }
		protected ZipFileNamespace Parent { get; }

		public ZipFileContent(ZipFileNamespace parent, ZipArchiveEntry entry)
		{
			Parent = parent ?? throw new ArgumentNullException(nameof(parent));
			Entry  =  entry ?? throw new ArgumentNullException(nameof(entry));
			InvalidateContent();
		}

		private void InvalidateContent()
		{
			_content = new Lazy<Stream>(ValidateContent);
		}
		private Stream ValidateContent()
		{
			Stream niucontent = CacheStreamManager.Instance.Allocate(); // ref -> CacheStream
			Parent.ReadContent(niucontent, Entry);
			return niucontent;
		}

		protected override Stream AcquireStream() => _content.Value;
		protected override void CloseStream()
		{
			if(_content.IsValueCreated)
			{
				_content.Value.Dispose();
				// Resetting after dispose keeps AcquireStream from handing out the closed stream.
				InvalidateContent();
			}
		}
	}
}
