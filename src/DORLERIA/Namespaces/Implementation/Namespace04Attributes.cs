using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Common;
using DORLERIA.Changes;
using DORLERIA.Content;

namespace DORLERIA.Namespaces.Implementation
{
    /// <summary>
    /// Holds attribute inserts while loading and replays them once the state accepts attributes.
    /// </summary>
    public abstract class Namespace04Attributes : Namespace03ChangeSets
    {
        private readonly WaitableEventQueue<Namespace00Abstract.AttributeInsertEvent> _pendingevents;
        public Namespace04Attributes()
        {
            this._pendingevents = new WaitableEventQueue<Namespace00Abstract.AttributeInsertEvent>();
            base.AddHandler<Namespace00Abstract.AttributeInsertEvent>(ProcessAttributeInsert);
        }

        /// <summary>
        /// Pending inserts are requeued only when the new state implements IAcceptAttributes.
        /// </summary>
        protected override void OnStateChanged(Namespace00Abstract.StateBase sold, Namespace00Abstract.StateBase snew)
        {
            base.OnStateChanged(sold, snew);
            if (snew is Namespace00Abstract.IAcceptAttributes)
            {
                _pendingevents.Requeue(e => this.QueueEvent(e));
            }
        }

        #region abstract/virtual declarations
        /// <summary>
        /// Occurs in response to an attribute insert event.
        /// </summary>
        public event NamespaceEventHandler AttributeSet;

        /// <summary>
        /// Occurs in response to an attribute delete event.
        /// </summary>
        public event NamespaceEventHandler AttributeDeleted;
        #endregion

        #region event processor
        /// <summary>
        /// Completes the event at once unless it was held; a held event is completed only when it
        /// is processed again after the requeue.
        /// </summary>
        private void ProcessAttributeInsert(Namespace00Abstract.AttributeInsertEvent e)
        {
            Exception error = null;
            bool inqueue = false;
            try
            {
                // implicit transition for attribute set made early ...
                if (this.State is Namespace00Abstract.Initial)
                    SetState(new Namespace00Abstract.Loading());
                if (State is Namespace00Abstract.Loading)
                {
                    _pendingevents.Enqueue(e);
                    inqueue = true;
                }
                else if(State is Namespace00Abstract.Ready)
                {
                    // currently: ready->ready
                    OnApplyAttributeInsert(e);
                }
                else
                {
                    throw new InvalidOperationException("E3584-06: namespace [" + this + "] attribute not applicable in state [" + this.State + "].");
                }
            }
            catch(Exception ex)
            {
                Warning("W3584-20: namespace [" + this + "] attribute event was not processed.", ex);
                error = ex;
            }
            // store error for enqueue warnings
            if (!inqueue)
                e.Complete(error);
        }
        #endregion

        #region protected helpers
        protected void TriggerAttributeInsert(IEnumerable<string> path, Change c)
        {
            var args = CreateAttributeEventArgs(NamespaceEventCode.AttributeSet, path, c);
            // allow derived implementation to intercept/filter/transform the insert request ...
            OnAttributeInsert(args);
            AttributeSet?.Invoke(this, args);
        }

        /// <summary>
        /// The delete path also goes through OnAttributeInsert, so the same hook sees both inserts
        /// and deletes.
        /// </summary>
        protected void TriggerAttributeDelete(IEnumerable<string> path, Change c)
        {
            var args = CreateAttributeEventArgs(NamespaceEventCode.AttributeDelete, path, c);
            // allow derived implementation to intercept/filter/transform the insert request ...
            OnAttributeInsert(args);
            AttributeDeleted?.Invoke(this, args);
        }

        NamespaceEventArgs CreateAttributeEventArgs(NamespaceEventCode code, IEnumerable<string> path, Change c)
        {
            var attrib = AttributeName.FromPathName(path);
            // Drops the last element, for example a, b, c becomes a, b; the attribute name itself
            // comes from FromPathName.
            path = path.Reverse().Skip(1).Reverse(); // path => path without final attribute qualifier ...
            return new NamespaceEventArgs(code, path, c, attrib);
        }
        #endregion
    }

    // next namespace logic adds content I/O
    public abstract class Namespace05ContentIO : Namespace04Attributes
    {
        /// <summary>
        /// The base write checks the digest: when the original is known, the stored digest has to
        /// equal it, otherwise an exception is thrown.
        /// </summary>
        protected override IStreamContent WriteContent(Stream stream, IStreamContent original, object destination, Interfaces.ITransferContext tc, Streams.IDirectedStreamContent directed)
        {
            if(!ClassTrace.IsTraceEnabled(typeof(Diagnostics.DisableNamespaceSecurityWarningsTraceFlag)))
            {
                Log.Warning("W2069-08: namespace [" + this + "] method [WriteContent] is bare; please override; *** NO SECURITY ***");
            }
            
            var repository = ValidateRepository(destination);
            var digest = WriteRepositoryStream(repository, original.OriginalDigest, stream);
            // qa: check digest ...
            if(original.OriginalDigest != null && !new ByteArrayComparer().Equals(original.OriginalDigest, digest))
            {
                // supposedly, this will not ever trigger since the repository is doing this ...
                throw new Exception("[" + this + "] write content error: digest mismatch.");
            }
            // The result keeps the original size and is tied to the destination, so later reads
            // find the right repository.
            IStreamContent output = new Content.Streams.StaticStreamContent(digest, original.FileSize, null, false);
            // ensure transfer endpoints are preserved ...
            output.SetSelectedRepository(destination);
            return output;
        }
        protected override Stream ReadContent(IStreamContent original, object source)
        {
            // An explicit source overrides the content's own repository.
            source = source ?? original.SelectedRepository;
            var repository = ValidateRepository(source);
            var stream = repository.Get(original.OriginalDigest, null);
            return stream;
        }

        IStreamRepository ValidateRepository(object argument)
        {
            if (!(argument is IStreamRepository sr))
            {
                throw new ArgumentException("[" + this + "] repository [" + argument + "] is not supported.");
            }
            return sr;
        }
        /// <summary>
        /// When the digest is known and Head reports the content as present, the put is skipped and
        /// the stream is not read.
        /// </summary>
        byte[] WriteRepositoryStream(IStreamRepository destination, byte[] d, System.IO.Stream stream)
        {
            byte[] result;
            if (d != null && destination.Head(d, null))
            {
                result = d;
            }
            else
            {
                result = destination.Put(stream, null);
                // A null expected digest is not checked; the digest computed by the put is used.
                if(d != null && !new ByteArrayComparer().Equals(d, result))
                {
                    throw new Exceptions.DigestMismatchException("E3159-07: namespace writing repository [" + destination + "] digest mismatch.");
                }
            }
            return result;
        }
    }
    #region stream content repository status
    public abstract class Namespace06RepositoryStatus : Namespace05ContentIO, DORLERIA.Streams.IDirectedStreamOwner
    {
        protected abstract bool IsPreferredRepository(object repository);

        /// <summary>
        /// scores a repository against various(unknown by context) and consumer (utilizing/controlling? context) factors
        /// </summary>
        public double GetRepositoryScore(object repository)
        {
            return IsPreferredRepository(repository) ? 1.0d : 0.0d;
        }
    }
    #endregion
}
