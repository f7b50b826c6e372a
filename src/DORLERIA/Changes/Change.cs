/*
 * A Change is one named node in a tree of changes. Its name is checked against its kind once, at
 * construction. Its shared parameters live in an immutable ChangeRadical that the With… methods
 * swap out, and its children live in a ChangeCollection. Freeze locks that collection and every
 * child below it, and Clone copies the node, optionally down to a chosen depth.
 */
using System;
using System.Collections.Generic;
using DORLERIA.Exceptions;
using DORLERIA.Extensions;
using DORLERIA.Validation;

namespace DORLERIA.Changes
{
    public class Change : IChangeContainer
	{
		private readonly ChangeCollection _elements;

		public string Name { get; }

		public DateTime? ChangeTime => R.ChangeTime;

		public DateTime? Incarnation => R.Incarnation;

		public Template Kind => R.Kind;

		public object? Content => R.Content;

		/// <summary>
		/// Every With… method that touches parameters replaces R with a new radical, so a clone
		/// holding the same radical is not affected by later calls on this one.
		/// </summary>
		public ChangeRadical R { get; private set; }
		
		public IEnumerable<Change> Elements => _elements;

		public bool IsFrozen => _elements.IsFrozen;

		public ChangeDisposition Disposition { get; set; }
		public object? BindingSource { get; set; }
		public object? UserData { get; set; }

        private Change () {
			_elements = new ChangeCollection ();
		}
		public Change (string name, Template kind) : this () {
			this.Name = ValidateName(kind,name);
			R = new(kind);
		}
		public Change (string name, ChangeRadical r) : this () {
			this.Name = ValidateName(r.Kind,name);
			R = r;
		}

		public void Freeze () {
			_elements.Freeze ();
		}

		/// <summary>
		/// Copies name, radical, Disposition and BindingSource; UserData and children are not
		/// copied.
		/// </summary>
		public Change Clone (string? name = null) {
			var c = new Change(name??Name,this.R)
				.WithDisposition(this.Disposition);
			c.BindingSource = BindingSource;
			return c;
		}
        /// <summary>
        /// Depth counts levels of children: Clone(0) copies only this node and passes null, and
        /// Clone(1) also copies the direct children, each through Clone(0), and so on down.
        /// </summary>
        public Change Clone (int depth, string? name = null) {
            return Clone(name)
				.WithElements(depth>0?CloneElements(depth-1):null);
        }
        public IEnumerable<Change> CloneElements (int depth) {
			foreach (var e in this.Elements) {
				yield return e.Clone (depth);
			}
		}

        public Change WithIncarnation (DateTime? j) {
            R = R.WithIncarnation(j);
            return this;
        }
        public Change WithChangeTime (DateTime? t) {
            R = R.WithChangeTime(t);
            return this;
        }
		public Change WithContent (object? content)
        {
            R = R.WithContent(content);
			return this;
        }
		public Change WithAuthor (object? author)
		{
            R = R.WithAuthor(author);
            return this;
		}
        public Change WithNoTimes () {
            R = R.WithChangeTime(null).WithIncarnation(null);
            return this;
        }
        public Change WithName (string name) { //returns a new element on the same node.
			return Clone(int.MaxValue, name); //duplicates the sub-tree.
		}
		public Change WithKind (Template kind) {
            R = R.WithKind(kind);
            return this;
		}
		public Change WithRadical (ChangeRadical r) {
			R = r;
			return this;
		}

        //the following are mutators:
        public void AddElement (Change child) {
			if(child==null)
				throw new ArgumentNullException("child");
			_elements.Add (child);
		}
		public Change WithElement (Change argument) {
			AddElement(argument);
			return this; 
		}
		public Change WithDisposition (ChangeDisposition d) {
            if(IsFrozen)
				throw new InvalidOperationException("E2922-04: change-set is frozen.");
			Disposition = d;
			return this;
        }

        /// <summary>
        /// Attribute kinds use attribute-name rules, delete accepts either an attribute or a file
        /// name, and any other kind must be a file name; the validator's return value becomes Name.
        /// </summary>
        private string ValidateName(Template kind, string name) {
			return kind switch {
				Template.attribute => FileNameValidator.ValidateAttributeName(name),
				Template.delete => FileNameValidator.ValidateAttributeOrFileName(name),
				_ => FileNameValidator.ValidateFileName(name)
			};
        }
    }
		
}
