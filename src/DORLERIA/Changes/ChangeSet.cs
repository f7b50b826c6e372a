/*
 * A ChangeSet is the root container of a change tree, plus header data: ID, author, change time,
 * origin and predecessor links. Mutations go through setters that throw once the child collection
 * is frozen, and Freeze locks the tree and stamps a unique change time if none was set. The ID and
 * source methods work on a clone when the set is already frozen, while Repository and the option
 * flags stay writable at any time. XML writing is delegated to XmlChangeSetSerializer, and reading
 * must go through that serializer directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using DORLERIA.Exceptions;
using DORLERIA.Extensions;
using DORLERIA.Serialization;
using Common;

namespace DORLERIA.Changes
{
    public sealed class ChangeSet : IChangeContainer, System.Xml.Serialization.IXmlSerializable
    {
        readonly ChangeCollection _elements;
        DateTime? _changetime;
        object? _author;
        string? _id;

        public bool AllowAggregate { get; set; }

        public object? Author { get => _author; set => SetAuthor(value); }
        
        public DateTime? ChangeTime { get => _changetime; set => SetChangeTime(value); }

        public int CollectionID { get; set; }

        public IEnumerable<Change> Elements => _elements;

        public string? ID { get => _id; set => SetID(value); }

        public bool IsAggregate { get; set; }

        public bool IsEmpty => _elements.Count == 0;

        public bool IsFrozen => _elements.IsFrozen;
        public bool IsSnapshot { get; set; }

        public object? UserContext { get; set; }

        public string? Origin { get; set; } //the origin-id property of the replica.
        public string? Predecessor { get; set; } //the predecessor-id property of the replica.

        /// <summary>
        /// Set only through WithSource.
        /// </summary>
        public object? Source { get; private set; }
        public object? Repository { get; set; }
        public object? BindingSource { get; set; } //applicable only to local change-set.

        public ChangeSet () {
			_elements = new ChangeCollection ();
		}
        public override string ToString()
        {
            // Produces the type name followed by the ID, then ";snapshot" when IsSnapshot is set,
            // then the U10-encoded change time when one is present, all inside parentheses.
            return this.GetType().Name+"("+ID+(IsSnapshot?";snapshot":"")+(ChangeTime.HasValue?";"+DateTimeEncoding.EncodeU10(ChangeTime.Value):"")+")";
        }
        //the following are mutators:
        public void AddElement (Change child) {
			if(child==null)
				throw new ArgumentNullException("child");
            // This explicit check raises ChangeFrozenException before the collection's own
            // InvalidOperationException can fire.
            if(IsFrozen)
                throw new ChangeFrozenException ();
            _elements.Add (child);
		}
		/// <summary>
		/// Unlike AddElement, these rely on the collection's frozen check, which throws
		/// InvalidOperationException.
		/// </summary>
		public void ReplaceElement (Change newchild) {
			_elements.Replace (newchild);
		}
		public bool RemoveElement (Change child) {
			var ok = _elements.Remove (child);
			return ok;
		}

		public System.Collections.Generic.IEnumerable<Change> CloneElements (int depth) {
			foreach (var e in this.Elements) {
				yield return e.Clone (depth);
			}
		}

		public ChangeSet Freeze () {
			if (!_elements.IsFrozen) {
				_elements.Freeze ();
			}
			// The time is written to the field directly, because SetChangeTime would throw now
			// that the set is frozen; an existing time is kept.
			if(!_changetime.HasValue)
				_changetime = Common.UniqueTimeSource.GetUniqueTime();
			return this;
		}

		public ChangeSet WithChangeTime (DateTime? changetime) {
			this.SetChangeTime(changetime);
			return this;
		}
        public ChangeSet WithChangeTimeRightNow (){
            return this.WithChangeTime(Common.UniqueTimeSource.GetUniqueTime());
        }
        public ChangeSet WithAuthor (object? author){
			this.SetAuthor(author);
			return this;
        }
        public ChangeSet WithRandomID () {
			// When the set is frozen, the ID goes onto the result of Clone() instead of this
			// instance, so callers must keep the returned set.
			var that = IsFrozen?this.Clone():this;
			// Uses 32 bytes from the cryptographic generator, encoded with DigestEncoding.
			var bits = new byte[32]; using var rnd = RandomNumberGenerator.Create();
			rnd.GetBytes(bits); that.ID = DigestEncoding.Encode(bits);
			return that;
		}
		public ChangeSet WithID (string? id) {
			var that = IsFrozen?this.Clone():this;
			that.ID = id;
			return that;
		}
		public ChangeSet WithSource (object? source) {
			var that = IsFrozen?this.Clone():this;
			that.Source = source;
            return that;
        }
        public ChangeSet WithRepository (object? repository) {
			this.Repository = repository; //intentially breaks freeze rule; because [Repository] is a local and dynamic property.
            return this;
        }
        public ChangeSet WithOptions (bool allowaggregate) {
			this.AllowAggregate = allowaggregate;
			return this;
		}

        void SetChangeTime (DateTime? value)  {
			if(IsFrozen)
                throw new ChangeFrozenException ();
			_changetime = value;
		}
		void SetAuthor (object? value) {
			if(IsFrozen)
                throw new ChangeFrozenException ();
			_author = value;
		}
		/// <summary>
		/// Throws InvalidOperationException, not the ChangeFrozenException used by the other
		/// setters.
		/// </summary>
		void SetID (string? id) {
            if(this.IsFrozen)
                throw new InvalidOperationException("E2842-02: cannot set ID of a frozen change-set.");
            _id = id;
        }

        public System.Xml.Schema.XmlSchema GetSchema () {
            throw new NotImplementedException ();
        }
        public void ReadXml(System.Xml.XmlReader reader) {
            throw new NotImplementedException("E5016-08: use [XmlChangeSetSerializer]");
        }
        public void WriteXml (System.Xml.XmlWriter writer) {
            var xcs = new XmlChangeSetSerializer();
            xcs.Write (this,writer);
        }
    }
}
