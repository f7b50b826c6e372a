using DORLERIA;
using DORLERIA.Changes;
using DORLERIA.Manifest;
using DORLERIA.Publications;
using DORLERIA.Publications.Data;
using Applications.Chat.Converters;
using Applications.Chat.Data;
using Applications.Chat.Diagnostics;
using Applications.Chat.Exceptions;
using Common;
using QUASADEX.Commands;
using Security.Context;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Applications.Chat.Manifest.Abstract
{
	/// <summary> Describes the base class for all chat presentations. </summary>

	internal abstract class PresentationBase : IPresentation
	{
		#region Initialization

		private readonly Lazy<string[]> _renderingtemplates;
		private readonly Lazy<Task<ManifestResult[]>> _manifestresults;
		private readonly Lazy<bool> _ispublicationactionowner;
		private readonly Lazy<SearchResult> _searchresult;
		private readonly Lazy<string> _displayname;
		private readonly Lazy<string> _uri;

		/// <summary> Creates and initializes an instance of PresentationBase. </summary>
		/// <exception cref="ArgumentNullException"> Thrown when an argument null error condition occurs. </exception>
		/// <param name="entry"> The manifest entry. </param>
		public PresentationBase( IManifestEntry entry )
		{
			// Every lazy value below runs virtual methods, so overrides must not depend on
			// derived-class fields that are set after this base constructor.
			Entry = entry ?? throw new ArgumentNullException( nameof( entry ) );

			_renderingtemplates = new Lazy<string[]>( () => ValidateRenderingTemplates() );
			// The task is created once and shared; Publications blocks on its Result, so a faulted
			// task throws on each access.
			_manifestresults = new Lazy<Task<ManifestResult[]>>( ValidateManifestResults );
			_ispublicationactionowner = new Lazy<bool>( ValidateIsPublicationOwner );
			_searchresult = new Lazy<SearchResult>( ValidateSearchResult );
			// The URI is the rooted form of the entry path and does not change for the life of the
			// presentation.
			_uri = new Lazy<string>( () => Entry.Path.ToRootedPath() );
			_displayname = new Lazy<string>( ValidateDisplayName );
		}

		#endregion

		#region Public

		/// <summary> Gets the name of the author. </summary>
		public string AuthorName => Entry.Manifest?.Author;

		/// <summary>
		/// Presentations are unmodifiable unless a derived type says otherwise.
		/// </summary>
		public virtual bool CanModify => false;

		/// <summary> Gets the description. </summary>
		public string Description => Entry.Manifest?.Description;

		/// <summary> Gets the manifest entry. </summary>
		public IManifestEntry Entry { get; }

		/// <summary> Gets a value indicating whether this object is publication owner. </summary>
		public bool IsPublicationOwner => _ispublicationactionowner.Value;

		/// <summary> Gets a value indicating whether this object is read only. </summary>
		public bool IsReadOnly => GetReadOnly();

		/// <summary> Gets the kind. </summary>
		public ManifestKind Kind => Manifest?.Template ?? DORLERIA.Manifest.ManifestKind.Unknown;

		/// <summary> Gets the URI of the main content. </summary>
		public string MainContentURI => Manifest?.MainContentURI;

		/// <summary> Gets the manifest data. </summary>
		public IPublicationManifest Manifest => Entry.Manifest;

		/// <summary> Gets the manifest kind. </summary>
		public string ManifestKind => Manifest?.ManifestKindText;

		/// <summary> Gets the kind of publication: the manifest's template name, as search results show it. </summary>
		public string PublicationKind => Manifest?.Template.ToString();

		/// <summary> Gets the properties. </summary>
		public object Properties => GetProperties( DefaultPropertyType );

		/// <summary> Gets an array of publications. </summary>
		public IEnumerable<ManifestResult> Publications => _manifestresults.Value.Result;

		/// <summary> Gets an array of rendering templates. </summary>
		public IEnumerable<string> RenderingTemplates => _renderingtemplates.Value;

		/// <summary>
		/// Built once and cached; the actions and properties it holds reflect their state at first
		/// access.
		/// </summary>
		public SearchResult SearchResult => _searchresult.Value;

		/// <summary> Gets the title. </summary>
		public virtual string Title => _displayname.Value;

		/// <summary> Gets the stable URI. </summary>
		public string URI => _uri.Value;

		#endregion

		#region Internal

		/// <summary> Gets a value indicating whether the verbose is tracing. </summary>
		protected bool Verbose => false;

		/// <summary> Executes the string operation. </summary>
		/// <returns> The string that represents this object. </returns>
		public override string ToString() => GetType().Name;

		/// <summary> Trace a message if the specified condition is true. </summary>
		/// <param name="condition"> true to condition. </param>
		/// <param name="message"> The message. </param>
		/// <param name="data"> A variable-length parameters list containing data. </param>
		protected void Trace( bool condition, string message, params object[] data )
		{
			// The message is built by the caller even when the condition is false; only submission
			// is skipped.
			if( condition ) Log.CreateDebug()
				.WithHeader( "[{0,-30}] {1}", this, message )
				.WithData( data )
				.Submit();
		}

		/// <summary> A PresentationBase method used to warning the given condition. </summary>
		/// <param name="condition"> true to condition. </param>
		/// <param name="message"> The message. </param>
		/// <param name="data"> A variable-length parameters list containing data. </param>
		protected void Warning( bool condition, string message, params object[] data )
		{
			if( condition ) Log.CreateWarning()
				.WithHeader( "[{0,-30}] {1}", this, message )
				.WithData( data )
				.Submit();
		}

		/// <summary> Validates the rendering templates. </summary>
		/// <returns> An array of string. </returns>
		string[] ValidateRenderingTemplates()
		{
			var r = GetRenderingTemplates().ToArray();

			Trace( Verbose, $"M4433-02: presentation {Entry.Path.ToRootedPath().Quote()} rendering-templates {r.ToSeparatorList()}." );

			return r;
		}

		/// <summary> Validate the display name. </summary>
		/// <returns> The display name. </returns>
		protected virtual string ValidateDisplayName()
		{
			var name = Entry.Manifest?.DisplayName;

			if( name != null ) return name;

			// With no manifest display name, the last path segment is used, or null for an empty
			// path.
			return Entry.Path.LastOrDefault();
		}

		/// <summary> Returns a validated search result. </summary>
		protected virtual SearchResult ValidateSearchResult()
		{
            var result = new SearchResult()
            {
                SearchResultURI = URI,

                PublicationKind = Manifest?.Template.ToString(),
                Author = Manifest?.Author,
                Actions = ChatMenuFactory.GetActions( this, true ).ToList(),
                KindIconRID = ContentTypeSelector.GetIconFromManifestKind( Manifest?.ManifestKindText ),
            };

            // Repositories and signers are filled only for entries found in the publication cache.
            if (Entry.Source is PublicationCacheManifestSource source && source.GetPublicationEntry(Entry.Path) is PublicationEntry publication)
            {
                result.ContentRepositories = new RepositoryList()
                {
                    Locations = publication.ContentRepositories.Select(r => r.Location).ToList()
                };

                var signatures = publication.Header.Signatures;

                if (signatures != null)
                {
                    result.Signers = new ContactReferenceCollection()
                    {
                        Role = "Signer",

                        Members = signatures.Select(s => new ContactReference() { UPN = s.UserName }).ToList()
                    };
                }
            }


            // Properties from the manifest override the manifest author set above; non-publication
            // items get a name from their path instead.
            if (Properties is PublicationProperties pp)
            {
                result.SubjectURI = pp.SubjectURI;
                result.PublicationIdentifier = pp.PublicationIdentifier;
                result.Title = pp.DisplayName;
                result.Author = pp.Author;
                result.Properties = pp;
            }
            else result.Title = Entry.Path.LastOrDefault() ?? "(R4425-05:unnamed)";

            // A contact's UPN is used only when no author was found earlier.
            if (Properties is ContactRecord cr && result.Author == null)
            {
                result.Author = cr.UPN;
            }

            return result;
		}

		/// <summary> Validates the is publication owner described by p. </summary>
		/// <returns> true if publication owner, false if not. </returns>
		bool ValidateIsPublicationOwner()
		{
			var owner = false;

			// Ownership needs both a collection manager on the parent and a default security
			// context; without either the result is false.
			if( Entry.Parent.TryGetService<ICollectionManager>() is ICollectionManager mgr && mgr.DefaultSecurity is ISecurityContext security ) {

				// With no manifest, the user name is compared with null.
				owner = security.UserName == ( Entry.Manifest?.Author );
			}

			return owner;
		}

		/// <summary> Gets the rendering templates. </summary>
		/// <returns> An enumerable collection of rendering templates. </returns>
		protected virtual IEnumerable<string> GetRenderingTemplates()
		{
			var kind = Entry.Self.Kind;

			// Items that are not user-visible get no base templates.
			if( kind.IsUserVisible() ) {

				if( kind.IsContainer() ) {
					yield return "listing";
				}
				else {
					yield return "file-properties";
				}
			}
		}

		/// <summary> Returns the manifest resuts. </summary>
		protected virtual Task<ManifestResult[]> ValidateManifestResults()
		{
			return Task.FromResult( new ManifestResult[ 0 ] );
		}

		/// <summary> Returns the inner most publications available in the presentation. </summary>
		protected virtual IEnumerable<ManifestResult> GetPublications()
		{
			yield break;
		}

		/// <summary> Gets a value indicating whether the read only. </summary>
		/// <returns> true if read only, false if not. </returns>
		protected virtual bool GetReadOnly()
		{
			// Anything that cannot be opened as a collection through a collection manager is
			// read-only.
			if( Entry.Source is ICollectionManager cm ) {

				// The second argument to OpenCollection is passed as true here.
				if( cm.OpenCollection( Entry.Path, true ) is DORLERIA.Collections.ICollectionManagerEntry collection ) {

					return !collection.IsWritable;
				}
				else {

					return true;
				}
			}
			else {

				return true;
			}
		}

		/// <summary> Gets the specified properties using the specified property set. </summary>
		/// <param name="format"> Describes the format to use. </param>
		/// <returns> The properties. </returns>
		public virtual object GetProperties( Type format ) => null;

		/// <summary> Gets the default type of the property. </summary>
		/// <value> Type of the default property. </value>
		protected virtual Type DefaultPropertyType => null;
		#endregion
	}
}
