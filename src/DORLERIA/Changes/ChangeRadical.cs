/*
 * Holds a change's kind, times, content, author and a numeric field as read-only values. Each
 * With… method returns a new instance built from Kind, Incarnation, ChangeTime, Content and Author
 * with one of them replaced, and leaves the original untouched.
 */
using System;

namespace DORLERIA.Changes
{
	/// <summary>
	/// Represents the common and immutable set of parameters of a <see cref="Change"/>.
	/// </summary>
	public class ChangeRadical
	{
        public readonly Template Kind;
        public readonly DateTime? Incarnation;
        public readonly DateTime? ChangeTime;
        public readonly object? Author;
        public readonly string ID = null!;
        public readonly object? Content;
        public readonly long RTS = 0L;

        ChangeRadical () {
		}
		/// <summary>
		/// Only this constructor sets RTS; Author and RTS are optional here.
		/// </summary>
		public ChangeRadical (Template kind, DateTime? i, DateTime? t, object? content, object? author = null, long rts = 0L) {
			Kind = kind;
			Incarnation = i;
            ChangeTime = t;
            Content = content;
            Author = author;
			RTS = rts;
		}
        /// <summary>
        /// Only Kind is set; times, content and author stay null and RTS stays 0.
        /// </summary>
        public ChangeRadical (Template kind) {
			Kind = kind;
        }

        public ChangeRadical WithChangeTime (DateTime? changetime) {
			return new ChangeRadical(Kind,Incarnation,changetime,Content,Author);
        }
		public ChangeRadical WithIncarnation (DateTime? incarnation) {
			return new ChangeRadical(Kind,incarnation,ChangeTime,Content,Author);
        }
        public ChangeRadical WithContent (object? content) {
			return new ChangeRadical(Kind,Incarnation,ChangeTime,content,Author);
        }
		public ChangeRadical WithKind (Template kind) {
			return new ChangeRadical(kind,Incarnation,ChangeTime,Content,Author);
		}
		public ChangeRadical WithAuthor (object? author) {
			return new ChangeRadical(Kind,Incarnation,ChangeTime,Content,author);
		}
	}
}
