/*
 * Hands out one LocalStreamContent per file path through a lazily created singleton. Entries are
 * keyed by the lower-cased path and held through weak references, so requests for the same path in
 * any letter case get the same object while something still references it, and a collected object
 * is recreated under the same key. Entries stay until Clear, which disposes every live content.
 */
using System;
using System.Collections.Generic;

using Common;
using DORLERIA.Streams;

namespace DORLERIA.Local
{
    /// <summary>
    /// Offers pinned content from the local file system.
    /// </summary>
    public class LocalStreamManager
    {
        public static LocalStreamManager Instance => _instance.Value;


        private readonly Dictionary<string, WeakReference<LocalStreamContent>> _contents;

        private LocalStreamManager()
        {
            _contents = new Dictionary<string, WeakReference<LocalStreamContent>>();
        }


        protected bool Verbose => ClassTrace.IsTraceEnabled(typeof(LocalStreamManager));

        [System.Diagnostics.Conditional("DEBUG")]
        protected void Trace(bool condition, string message, params object[] data)
        {
            if (condition)
                Common.Log.Create(LogSeverity.pimp).WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
        }


        public LocalStreamContent GetContent(string fullpath)
        {
            LocalStreamContent lsc;
            var key = fullpath.ToLowerInvariant();
            // The lock makes lookup and creation one step, so two threads asking for the same path
            // cannot create two live contents; a constructor exception leaves the map unchanged.
            lock (_contents)
            {
                WeakReference<LocalStreamContent> weak;
                if (_contents.TryGetValue(key, out weak))
                {
                    if (!weak.TryGetTarget(out lsc))
                    {
                        // this is not an error, but to be due to sloppy programming.
                        lsc = new LocalStreamContent(fullpath);
                        weak.SetTarget(lsc);
                    }
                }
                else
                {
                    lsc = new LocalStreamContent(fullpath);
                    _contents.Add(key, new WeakReference<LocalStreamContent>(lsc));
                }
            }

            return lsc;
        }

        public void Clear()
        {
            // Contents are handed to the disposal context inside the lock but are disposed when
            // the using block ends, after the lock has been released.
            using (Common.DisposalContext dc = new Common.DisposalContext())
            {
                lock (_contents)
                {
                    LocalStreamContent lsc;

                    foreach (var wr in _contents.Values)
                    {
                        if (wr.TryGetTarget(out lsc))
                        {
                            dc.AddDisposal(lsc);
                        }
                    }

                    _contents.Clear();
                }
            }
        }

        private static readonly Lazy<LocalStreamManager> _instance = new Lazy<LocalStreamManager>(() => new LocalStreamManager());
    }
}
