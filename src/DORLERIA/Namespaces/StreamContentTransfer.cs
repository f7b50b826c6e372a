/*
 * Tracks one transfer of stream content from a source repository to a set of destinations, and
 * holds pins on the content involved until the transfer ends. The constructor pins the source
 * content and selects the source repository on it if none is selected. GetEffectiveStreamContent
 * records any content pinned for this transfer. SetResult or SetIneffective ends the transfer by
 * releasing every captured pin, and SetResult also registers a differing result as static content
 * of the source. Destinations can be set only once.
 */
using DORLERIA.Content.Streams;
using DORLERIA.Interfaces;
using DORLERIA.Streams;
using Common;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DORLERIA.Namespaces
{
    public class StreamContentTransfer
    {
        object[] _destinations;

        public IEnumerable<object> Destinations { 
            // Reading this before SetDestinations throws InvalidOperationException.
            get => _destinations ?? throw new InvalidOperationException("E2320-08: destinations were not set."); 
        }

        readonly List<IStreamContent> _pinned;

        public readonly IEnumerable<string> Path;

        public readonly object Policies;

        public readonly IDirectedStreamContent SourceContent;

        public readonly object SourceRepository;

        public readonly ITransferContext TC;

        public StreamContentTransfer(ITransferContext tc,
            IDirectedStreamContent sc, object source, IEnumerable<string> path)
        {
            Path = path;
            SourceContent = sc ?? throw new ArgumentNullException();
            SourceRepository = source;
            TC = tc;
            _pinned = new List<IStreamContent>();

            CapturePin(SourceContent, true);

            if (SourceContent.SelectedRepository == null)
            {
                SourceContent.SetSelectedRepository(SourceRepository);
            }
        }

        public override string ToString()
        {
            return $"SCT({SourceContent.OriginalDigest?.To7String()})";
        }

        public void SetDestinations(IEnumerable<object> destinations)
        {
            if (_destinations == null)
            {
                // The sequence is copied into an array, so later changes to the caller's
                // collection are not seen.
                _destinations = destinations.ToArray();
            }
            else
            {
                throw new InvalidOperationException("E2320-07: destinations were already assigned.");
            }
        }

        public IStreamContent GetEffectiveStreamContent(IStreamContent sc)
        {
            // Only a DirectedStreamContent source replaces sc with its PinCurrent result; that
            // result is recorded without calling Pin again, and any other source returns sc
            // unchanged.
            if (SourceContent is DirectedStreamContent dsc)
            {
                sc = dsc.PinCurrent(this);
                CapturePin(sc, false);
            }
            return sc;
        }

        public void SetResult(IStreamContent result)
        {
            result = result ?? throw new ArgumentNullException();

            // A result without a selected repository is only logged, not registered, but the pins
            // are still released.
            if (result.SelectedRepository == null)
            {
                Log.Warning("W2464-15: stream content transfer [{0}] requires [SelectedRepository].", this);
            }
            else if (result != SourceContent)
            {
                SourceContent.RegisterStaticContent(result);
            }

            ReleasePins();
        }

        public void SetIneffective()
        {
            ReleasePins();
        }

        /// <summary>
        /// With pin true, Pin is called before recording; every recorded item receives one
        /// UnPin(this) at release.
        /// </summary>
        void CapturePin(IStreamContent argument, bool pin)
        {
            if (pin) argument.Pin(this);
            lock (_pinned) _pinned.Add(argument);
        }

        void ReleasePins()
        {
            IStreamContent[] array;

            // snapshot the array
            lock (_pinned)
            {
                array = _pinned.ToArray();
                _pinned.Clear();
            }

            foreach (var argument in array)
            {
                argument.UnPin(this);
            }
        }
    }

}
