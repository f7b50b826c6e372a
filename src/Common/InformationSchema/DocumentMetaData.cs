using System;
using System.Collections.Generic;
using System.Linq;

namespace Common.InformationSchema
{
	/// <summary>
	/// Abstract base class for document-meta-data collections.
	/// </summary>
	public abstract class DocumentMetaData
	{
		/// <summary>
		/// Expand all items in the meta-data tree.
		/// </summary>
		/// <param name="expander">If null, then all items are expanded. Otherwise, an expander function that returns true or false to indicate whether the given item should be expanded.</param>
		/// <returns></returns>
		public abstract IEnumerable<DocumentMetaData> GetItems(Func<DocumentMetaData, bool> expander = null);

		/// <summary>
		/// Combine a collection of document meta-data items.
		/// </summary>
		/// <param name="items">Meta-data items. If null, or an empty collection, then null is returned.</param>
		/// <returns></returns>
		public static DocumentMetaData Combine(IEnumerable<DocumentMetaData> items)
		{
			// Empty or null input yields null rather than an empty collection, and a single item
			// is returned as is without wrapping.
			if (items == null || !items.Any()) return null;
			else if (items.Count() == 1) return items.First();
			else return new DocumentMetaDataCollection(items);
		}

		/// <summary>
		/// Represent as string.
		/// </summary>
		/// <returns></returns>
		public override string ToString() => GetType().Name;

		/// <summary>
		/// Do not allow for inheritance from outside.
		/// </summary>
		protected DocumentMetaData() { }
	}

	/// <summary>
	/// Elementary documemt meta-data.
	/// </summary>
	/// <example>
	/// A simple and stupid example is a simple string title. By its essence, an elementary meta-data object means a final object,
	/// that cannot be further reduced. A non final object would correspond, for example, to a xml node that might have child elements.
	/// </example>
	public abstract class ElementaryDocumentMetaData: DocumentMetaData
	{
		/// <summary>
		/// Returned itself only once.
		/// </summary>
		/// <param name="expander"></param>
		/// <returns></returns>
		public override IEnumerable<DocumentMetaData> GetItems(Func<DocumentMetaData, bool> expander) { yield return this; }

		/// <summary>
		/// Locking the object inheritance into defined instances.
		/// </summary>
		protected ElementaryDocumentMetaData() { }
	}

	/// <summary>
	/// Abstract base class for document meta-data related to time.
	/// </summary>
	public abstract class DocumentTimeMetaData : ElementaryDocumentMetaData
	{
		/// <summary>
		/// Time.
		/// </summary>
		public readonly DateTime Time;

		/// <summary>
		/// Initialize instance.
		/// </summary>
		/// <param name="time"></param>
		public DocumentTimeMetaData(DateTime time)
		{
			this.Time = time;
		}

		/// <summary>
		/// Default constructor.
		/// </summary>
		public DocumentTimeMetaData() : this(UniqueTimeSource.GetUniqueTime()) { }
	}

	/// <summary>
	/// Unspecified empty meta-data
	/// </summary>
	public class EmptyDocumentMetaData : DocumentMetaData
	{
		/// <summary>
		/// Returns no items.
		/// </summary>
		/// <param name="expander"></param>
		/// <returns></returns>
		public override IEnumerable<DocumentMetaData> GetItems(Func<DocumentMetaData, bool> expander) { yield break; }
	}

	/// <summary>
	/// Collection of document meta-data items.
	/// </summary>
	public sealed class DocumentMetaDataCollection : DocumentMetaData
	{
		private readonly DocumentMetaData[] _items;

		internal DocumentMetaDataCollection(IEnumerable<DocumentMetaData> items)
		{
			// Children are expanded one level at construction with an expander that refuses
			// further expansion, so nested collections are flattened only by their own GetItems.
			this._items = items.SelectMany(e => e.GetItems(u => false)).ToArray();
		}

		/// <summary>
		/// Expand items.
		/// </summary>
		/// <param name="expander"></param>
		/// <returns></returns>
		public override IEnumerable<DocumentMetaData> GetItems(Func<DocumentMetaData, bool> expander)
		{
			foreach (var item in _items)
			{
				// Elementary items are always yielded as they are, whatever the expander says.
				if (item is ElementaryDocumentMetaData) yield return item;
				else if (expander == null || expander(item))
				{
					// Skip(1) drops the first item the nested item yields; for an elementary item
					// that would be the item itself.
					foreach (var u in item.GetItems(expander).Skip(1))
						yield return u;
				}
				else yield return item;
			}
		}
	}

	/// <summary>
	/// Document title.
	/// </summary>
	public class DocumentTitle: ElementaryDocumentMetaData
	{
		/// <summary>
		/// Title text.
		/// </summary>
		public string Text
		{
			get;
		}

		/// <summary>
		/// Initialize instance.
		/// </summary>
		/// <param name="text"></param>
		public DocumentTitle(string text)
		{
			this.Text = text;
		}
	}

	/// <summary>
	/// Meta-data item indicating last modification time.
	/// </summary>
	public class DocumentLastModifiedTime: DocumentTimeMetaData
	{
		/// <summary>
		/// Initialize instance
		/// </summary>
		/// <param name="time"></param>
		public DocumentLastModifiedTime(DateTime time) : base(time) { }

		/// <summary>
		/// Default constructor.
		/// </summary>
		public DocumentLastModifiedTime() { }
	}

	/// <summary>
	/// Meta-data element indicating the document having been processed
	/// within an ETL cycle.
	/// </summary>
	public class DocumentProcessingTime: DocumentTimeMetaData
	{
		/// <summary>
		/// Default constructor.
		/// </summary>
		public DocumentProcessingTime() { }
	}

	/// <summary>
	/// Meta-data item indicating that a document contains a table of contents.
	/// </summary>
	public class TableOfContentsIndicator : ElementaryDocumentMetaData
	{
		/// <summary>
		/// Default constructor.
		/// </summary>
		public TableOfContentsIndicator() { }
	}

	/// <summary>
	/// Meta-data item indicating that a document contains a keyword index.
	/// </summary>
	public class KeywordIndexIndicator : ElementaryDocumentMetaData
	{
		/// <summary>
		/// Default constructor.
		/// </summary>
		public KeywordIndexIndicator() { }
	}

	/// <summary>
	/// Location of original file
	/// </summary>
	public class DocumentOriginalLocation : ElementaryDocumentMetaData
	{
		/// <summary>
		/// Source of extraction.
		/// </summary>
		public readonly object Source;

		/// <summary>
		/// URI of original file.
		/// </summary>
		public readonly string URI;

		/// <summary>
		/// Initialize instance.
		/// </summary>
		/// <param name="uri"></param>
		/// <param name="source"></param>
		public DocumentOriginalLocation(string uri, object source)
		{
			URI = uri;
			Source = source;
		}
	}

	/// <summary>
	/// Meta-data item indicating a keyword.
	/// </summary>
	public class KeywordMetaData : ElementaryDocumentMetaData
	{
		public readonly string Keyword;

		/// <summary>
		/// Initialize instance.
		/// </summary>
		/// <param name="keyword"></param>
		public KeywordMetaData(string keyword)
		{
			this.Keyword = keyword;
		}
	}

	/// <summary>
	/// Extension methods for document meta-data.
	/// </summary>
	public static class DocumentMetaDataExtensions
	{
		/// <summary>
		/// Combine left and right side by creating a collection.
		/// </summary>
		/// <param name="left"></param>
		/// <param name="right"></param>
		/// <returns></returns>
		public static DocumentMetaData CombineWith(this DocumentMetaData left, DocumentMetaData right)
		{
			// Either side may be null; a null side is left out of the items passed
			// to Combine.
			return DocumentMetaData.Combine(new[] { left, right }.Where(e => e != null));
		}
	}
}
