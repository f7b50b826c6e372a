/*
 * Base for a stored key that keeps labels, qualifiers, attributes and an export permission, and
 * moves through KeyPersistState objects on its way into the catalog. Every state change goes
 * through SetPersistState, which reports the key to its KeyStore: queue-marked states put it in
 * the catalog update queue, KeyDeleted has it discarded, loading states do nothing and the rest
 * have it captured. Edits check export permission and then call SetModified, which turns an
 * available key into an insert request. After the catalog commit, CatalogCompleted settles the key
 * as persisted or deleted.
 */
using Common;
using Common.Logging;
using Security.Exceptions;
using Security.Interfaces.Catalogs;
using Security.Interfaces.KeyStores;
using Security.KeyStores.States;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Security.KeyStores
{
    public abstract class KeyObject
    {
        public KeyObject(KeyStore store)
        {
            // The store is required, because SetPersistState, AddLabel and LoadRecord all call
            // into it.
            this.Store = store ?? throw new ArgumentNullException();
            this._persist = new KeyInitialState();

            this._labels = new SortedSet<string>();
            this._qualifiers = new SortedSet<string>();
            this._attributes = new SortedList<int, byte[]>();
            // Export permission starts undetermined and can be fixed once through
            // SetExportAllowed.
            _export = KeyExportPermission.Undetermined;
        }

        /// <summary>
        /// Calls are dropped at compile time unless VERBOSE is defined, and the header shows this
        /// key through ToString.
        /// </summary>
        [System.Diagnostics.Conditional("VERBOSE")]
        protected void Trace(string message)
        {
            Log.CreateDebug().WithHeader("[{0,-30}] {1}", this, message).Submit();
        }

        public override string ToString()
        {
            // Builds the type name, the base32 key ID, " $" for a private part, " P" when
            // persisted, " T" when temporary, and the state's type name. For example, a fresh
            // public key with an ID reads "Name(<id> KeyNotPersisted)".
            StringBuilder S = new StringBuilder();
            S.Append(this.GetType().Name);
            S.Append("(");
            S.Append(this.KeyID?.ToBase32());
            if (this.HasPrivate) S.Append(" $");
            if (this.IsPersisted) S.Append(" P");
            if (this.IsTemporary) S.Append(" T");
            S.Append(" ");
            S.Append(this.PersistState);
            S.Append(")");
            return S.ToString();
        }

        protected readonly SortedSet<string> _labels;
        protected readonly SortedSet<string> _qualifiers;
        protected readonly SortedList<int, byte[]> _attributes;

        public abstract bool HasPrivate { get; }

        public abstract Key GetKey();

        public CatalogKeyRecord GetRecord()
        {
            // Only one key form goes into the record: the private export when a private part
            // exists, otherwise the public export.
            CatalogKeyRecord record = new CatalogKeyRecord();
            record.KeyID = this.KeyID;
            if (this.HasPrivate)
            {
                record.PrivateKey = this.ExportPrivate();
            }
            else
            {
                record.PublicKey = this.ExportPublic();
            }
            record.Labels = _labels.ToArray();
            record.Qualifiers = _qualifiers.ToArray();
            // Attributes come out in ascending kind order because the backing list is sorted.
            record.Attributes = _attributes.Select(e => new CatalogAttribute() { Kind = e.Key, Value = e.Value }).ToArray();
            return record;
        }


        protected abstract byte[] ExportPublic();
        protected abstract byte[] ExportPrivate();
        public abstract void Merge(KeyObject oseo);

        /// <summary>
        /// Converting to Key calls the subclass's GetKey on every conversion.
        /// </summary>
        public static implicit operator Key(KeyObject seo)
        {
            return seo.GetKey();
        }

        /// <summary>
        /// Each conversion builds a new CatalogKeyRecord through GetRecord.
        /// </summary>
        public static implicit operator CatalogKeyRecord(KeyObject seo)
        {
            return seo.GetRecord();
        }

        protected virtual void ValidateCanPersist()
        {
            // Only an explicit NotAllowed blocks changes; Undetermined passes.
            if (this._export == KeyExportPermission.NotAllowed)
            {
                throw new Exception("E2629-15: key export not allowed.");
            }
        }

        protected void ValidateKeyLabel(ref string label)
        {
            // Trims and Unicode-normalizes the caller's label in place before the check, so the
            // cleaned form is what gets stored and compared.
            label = label.Trim();
            label = label.Normalize();
            if ((new Regex(";|<|>")).IsMatch(label))
            {
                throw new KeyStoreLabelException("E2360-04: key store label was not accepted.");
            }
        }

        protected KeyStore Store { get; }


        #region Persistence

        // Warning: All access to keys must be externally synchronized.
        // Two simultaneous threads working from the same signable will
        // discover the key being just for read, but then end up writing
        // on the same thread.  The KeyStore should ensure thread-safety
        // from here on up.

        private KeyPersistState _persist;
        protected void SetPersistState(KeyPersistState snew)
        {
            KeyPersistState sprev = _persist;
            _persist = snew;
            // Loading states do nothing here, so record loading neither queues nor captures the
            // key. KeyDeleted has the store drop the key, and any state not matched above is
            // captured by the store.
            if (_persist is IKeyStateQueueToCatalog)
            {
                Store.QueueCatalogUpdate(this);
            }
            else if (_persist is IKeyStateLoading)
            {
                // no op, we would do the work by other means
            }
            else if (snew is KeyDeleted)
            {
                Store.MDiscard(this);
            }
            else
            {
                Store.MCapture(this);
            }
        }

        /**
         <summary>
         Warning: A key is always "assigned an ID", but is not necessarily "ready for use".
         Check the <see cref="KeyObject.KeyID"/> for validity or <see cref="IsPersisted"/>
         for usage.
         </summary>
         */
        private byte[] _keyid;

        public byte[] KeyID
        {
            get
            {
                return this._keyid;
            }
            protected set
            {
                // The ID is write-once: a second assignment throws, even with the same bytes.
                if (this._keyid != null)
                {
                    throw new InvalidOperationException("E3318-12: key identifier was already set.");
                }
                // Outside loading, assigning the ID is also what moves a fresh key from
                // KeyInitialState to KeyNotPersisted; any other state refuses the ID.
                if (this._persist is KeyInitialState)
                {
                    this._keyid = value;
                    this.SetPersistState(new KeyNotPersisted());
                }
                else if (this._persist is IKeyStateLoading)
                {
                    // During loading only the ID is stored, and the state stays as the loader set
                    // it.
                    this._keyid = value;
                }
                else
                {
                    throw new InvalidOperationException("E3318-13: key-identifier could not be assigned in state [" + this._persist + "].");
                }
            }
        }

        public bool IsPersisted
        {
            get
            {
                return this._persist is KeyPersisted;
            }
            set
            {
                // Assignments are ignored while loading; LoadRecord itself ends in KeyPersisted.
                if (this.PersistState is IKeyStateLoading)
                {
                    return;
                }
                else if (this.IsPersisted != value)
                {
                    if (value)
                    {
                        // Export permission is checked only when persisting; the removal branch
                        // has no permission check.
                        this.ValidateCanPersist();
                        this.SetPersistState(new KeyInsertIntoCatalog());
                    }
                    else
                    {
                        this.SetPersistState(new KeyDeleteFromCatalog());
                    }
                }
            }
        }

        public bool IsTemporary
        {
            get
            {
                return _persist is KeyTemporary;
            }

            set
            {
                // Only a key in KeyNotPersisted can become temporary; any other state throws.
                if (this._persist is KeyNotPersisted)
                {
                    this.SetPersistState(new KeyTemporary());
                }
                else
                {
                    throw new InvalidOperationException("key is cannot be temporary.");
                }
            }
        }

        // qualifers: s.a. trustedkey

        public bool IsTrusted
        {
            get
            {
                // Either qualifier counts as trusted, but the setter only adds or removes
                // "trustedkey", so clearing it leaves a key holding "trustedroot" still trusted.
                return this._qualifiers.Contains("trustedkey") || this._qualifiers.Contains("trustedroot");
            }

            set
            {
                // Permission is checked even when the qualifier set would not change.
                this.ValidateCanPersist();
                if (value)
                {
                    if (this._qualifiers.Add("trustedkey"))
                    {
                        this.SetModified();
                    }
                }
                else
                {
                    if (this._qualifiers.Remove("trustedkey"))
                    {
                        this.SetModified();
                    }
                }
            }
        }

        public KeyPersistState PersistState => this._persist;

        #endregion Persistence


        public IEnumerable<string> Labels
        {
            get
            {
                return this._labels;
            }
        }

        public IEnumerable<string> Qualifiers
        {
            get
            {
                return this._qualifiers;
            }
        }


        public virtual bool HasLabel(string label) => this._labels.Contains(label);

        public virtual void AddLabel(string label)
        {
            this.ValidateCanPersist();
            this.ValidateKeyLabel(ref label);
            // The duplicate check runs on the cleaned label. If this key's set already holds the
            // label, the store is not told again and the key is not marked modified.
            if (this.Store.IsLabelInUse(label, this))
            {
                throw new KeyStoreDuplicateLabelException("E2360-05: key label is already used.");
            }
            else if (this._labels.Add(label))
            {
                this.Store.LabelUpdate(this, label);
                this.SetModified();
            }
        }

        public void AddQualifier(string qualifier)
        {
            this.ValidateCanPersist();
            if (this._qualifiers.Add(qualifier))
            {
                this.SetModified();
            }
        }

        public bool RemoveQualifier(string qualifier)
        {
            this.ValidateCanPersist();
            return this._qualifiers.Remove(qualifier);
        }


        public byte[] GetAttribute(int id)
        {
            // An absent ID yields null, because TryGetValue leaves the out value at its default.
            this._attributes.TryGetValue(id, out byte[] value);
            return value;
        }

        public void SetAttribute(int id, byte[] value)
        {
            this.ValidateCanPersist();
            // Null counts as empty, and an empty value deletes the attribute. For example, with
            // attribute 7 holding [1,2], setting [1,2] returns with no state change, while setting
            // null removes 7 and marks the key modified.
            value = value ?? new byte[] { };
            // Contents are compared with ByteArrayComparer, not by array reference.
            if (this._attributes.TryGetValue(id, out byte[] oval) && new ByteArrayComparer().Equals(value, oval))
            {
                return;
            }
            else if (value.Length != 0)
            {
                this._attributes[id] = value;
            }
            else
            {
                this._attributes.Remove(id);
            }
            this.SetModified();
        }

        // hasattr
        public bool HasAttribute(int attr)
        {
            return this._attributes.ContainsKey(attr);
        }


        private KeyExportPermission _export;






        protected void SetExportAllowed(KeyExportPermission allowexport)
        {
            // The permission is write-once: from Undetermined it takes any value, repeating the
            // same value is accepted, and a different value throws.
            if (this._export == KeyExportPermission.Undetermined)
            {
                this._export = allowexport;
            }
            else if (this._export != allowexport)
            {
                throw new KeyStorePermissionException("key export permission change denied.");
            }
        }

        internal void CatalogCompleted()
        {
            // Runs after a catalog commit: an insert becomes KeyPersisted, a delete becomes
            // KeyDeleted, which has the store discard the key, and other states are left alone.
            if (_persist is KeyInsertIntoCatalog)
            {
                this.SetPersistState(new KeyPersisted());
            }
            else if (_persist is KeyDeleteFromCatalog)
            {
                this.SetPersistState(new KeyDeleted());
            }
        }

        public void Delete()
        {
            // Unlike setting IsPersisted to false, this enters the delete state from any state,
            // even while loading or when never persisted.
            this.SetPersistState(new KeyDeleteFromCatalog());
        }

        internal KeyExportPermission ExportPermission => this._export;

        internal void SetExportPermission(KeyExportPermission permission) => this.SetExportAllowed(permission);

        /// <summary>
        /// Length of the key in bits, where the kind of key tells it.
        /// </summary>
        public virtual int BitLength => 0;

        /// <summary>
        /// Takes labels, qualifiers and attributes of a catalog record while loading, so nothing is
        /// queued; the key is then persisted.
        /// </summary>
        internal void LoadRecord(CatalogKeyRecord record)
        {
            // The loading state makes SetPersistState and SetModified do nothing. These additions
            // therefore bypass export checks and label validation, yet labels are still registered
            // with the store through LabelUpdate.
            this.SetPersistState(new KeyLoadingState());
            // A null list in the record counts as empty.
            foreach (string label in record.Labels ?? new string[0])
            {
                this._labels.Add(label);
                this.Store.LabelUpdate(this, label);
            }
            foreach (string qualifier in record.Qualifiers ?? new string[0])
            {
                this._qualifiers.Add(qualifier);
            }
            foreach (CatalogAttribute attribute in record.Attributes ?? new CatalogAttribute[0])
            {
                // A repeated kind overwrites the earlier one, so the last value wins.
                this._attributes[attribute.Kind] = attribute.Value;
            }
            this.SetPersistState(new KeyPersisted());
        }

        private void SetModified()
        {
            // Only states deriving from KeyAvailableState accept edits, which mark the key for
            // insertion into the catalog. During loading, edits pass silently, and any other state
            // throws.
            if (this.PersistState is KeyAvailableState)
            {
                this.SetPersistState(new KeyInsertIntoCatalog());
            }
            else if (this.PersistState is IKeyStateLoading)
            {
                // no-op, forward!
            }
            else
            {
                throw new InvalidOperationException("E3315-07: security [KeyObject] cannot be modified in state [" + (this.PersistState.GetType().Name) + "].");
            }
        }

    }
}
