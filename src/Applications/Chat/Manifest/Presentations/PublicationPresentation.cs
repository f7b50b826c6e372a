using DORLERIA;
using DORLERIA.Publications;
using DORLERIA.Publications.Data;
using DORLERIA.Changes;
using DORLERIA.Manifest;
using Applications.Chat.Converters;
using Applications.Chat.Data;
using Applications.Chat.Diagnostics;
using Applications.Chat.Manifest.Abstract;
using Applications.Chat.Manifest.Readers;
using Common;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Applications.Chat.Manifest.Presentations
{
	/// <summary> Represents a publication presentation. </summary>
	internal class PublicationPresentation : PresentationBase
	{
		#region Initialization

		private readonly Lazy<PublicationProperties> _properties;

		/// <summary> Creates and initializes a new instance of PublicationPresentation. </summary>
		/// <param name="entry"> The manifest entry. </param>
		public PublicationPresentation( IManifestEntry entry ) : base( entry )
		{
			// Construction fails fast when the entry has no manifest, because every property and
			// template below reads Manifest without a null check.
			if( entry.Manifest == null ) throw new ArgumentException( "R4439-08: manifest required." );

			// Properties are built once, on first access, and then reused; later manifest changes
			// are not reflected.
			_properties = new Lazy<PublicationProperties>( ValidateProperties );
		}

		#endregion

		#region Public

		/// <summary> Gets the publication properties. </summary>
		protected PublicationProperties PublicationProperties => _properties.Value;

		protected override Type DefaultPropertyType => typeof( PublicationProperties );

		#endregion

		#region Internal

		/// <summary> Validate the display name. </summary>
		/// <returns> The display name. </returns>
		protected override string ValidateDisplayName()
		{
			return Manifest.DisplayName ?? Manifest.CommonName;
		}

		/// <summary> Validates the publication properties. </summary>
		/// <returns> The properties. </returns>
		PublicationProperties ValidateProperties()
		{
			var p = new PublicationProperties();

			p.CommonName = Manifest.CommonName;
			p.Kind = Manifest.Template.ToString();
			p.WorkspaceURI = URI;
			p.AccessControl = AccessControlOperations.FromPublicationManifest( Manifest );
			p.DisplayName = Title;
			p.MainContentURI = Manifest.MainContentURI;
			p.LogoURI = Manifest.GetPropertyText( "LogoURI" );
			p.Keywords = Manifest.Keywords.ToSeparatorList<string>( " " );
			p.SubjectURI = Manifest.GetPropertyText( "SubjectURI" );
			p.Description = Manifest.GetPropertyText( "Description" );
			p.PublicationIdentifier = Manifest.PublicationIdentifier;
			p.Author = Manifest.GetPropertyText( "Author" );
			p.Repositories = ManifestConverter.GetRepositoryURICollection( Manifest );
			p.RevenueAccountURI = Manifest.GetPropertyText( "RevenueAccountURI" );
			p.EnableComments = Manifest.GetPropertyBoolean( "EnableComments" );
			p.CollectionURI = Manifest.CollectionURI;

			// Publication time and content keys exist only when the entry comes from the
			// publication cache and the cache has an entry for this path; otherwise they stay
			// null.
			if( Entry.Source is PublicationCacheManifestSource source && source.GetPublicationEntry( Entry.Path ) is PublicationEntry publication ) {
				// The "O" round-trip format keeps the full date, time and offset, so the text can
				// be parsed back without loss.
				p.PublicationTime = publication.Header.PublicationTime.ToString( "O" );
				p.PublicationContentKey = publication.ContentKey.ToBase32();
				p.ContentKey20 = publication.ContentKey.To20String();
			}

			var services = Manifest.Services;

			// Services stays null rather than an empty collection when the manifest lists none.
			if( services != null && services.Any() ) {

				p.Services = new ServiceCollection();
				p.Services.Entries = services.ToList();
			}


			Trace( false, $"M4433-08: presentation {URI.Quote()} publication properties:", ObjectDebugFormatter.ToDebugString( p ) );

			return p;
		}

		/// <summary> Returns the manifest resuts. </summary>
		protected override async Task<ManifestResult[]> ValidateManifestResults()
		{
			// Publications, if any, become one combined result placed ahead of the per-resource
			// results.
			IEnumerable<PublicationResult> publications = Entry.Manifest?.Publications;

			var result = new List<ManifestResult>();

			if( publications?.Any() == true ) {
				result.Add( ConvertPublicationsToManifestResult( publications ) );
			}

			// Each element of the entry is tried in order; elements with no matching reader or a
			// failed read add nothing.
			foreach( var change in Entry.Self.Elements ?? new Change[ 0 ] ) {

				var mr = await TryReadManifest( change.Name );

				if( mr != null ) result.Add( mr );
			}

			Trace( false, $"M4383-08: manifest {URI.Quote()} found {result.Count} element(s):", ObjectDebugFormatter.ToDebugString( result ) );

			return result.ToArray();
		}

		ManifestResult ConvertPublicationsToManifestResult( IEnumerable<PublicationResult> publications )
		{
			return new ManifestResult() { ResultKind = nameof( PublicationStatus ), Content = PublicationResultConverter.Convert( publications ), URI = URI };
		}

		/// <summary> Gets the rendering templates. </summary>
		/// <returns> An enumerable collection of rendering templates. </returns>
		protected override IEnumerable<string> GetRenderingTemplates()
		{
			// Template order matters: the kind-specific templates come first, the base ones
			// follow, and "publication-properties" always comes last.
			if( Manifest.Template == DORLERIA.Manifest.ManifestKind.ChatConversation ) yield return "conversation";

			// Static HTML is offered only when main content exists and the manifest is not an
			// application manifest.
			if( Manifest.MainContentURI != null && Manifest.Template != DORLERIA.Manifest.ManifestKind.ApplicationManifest ) yield return "static-html";

			foreach( var rt in base.GetRenderingTemplates() ) yield return rt;

			yield return "publication-properties";
		}

		/// <summary> Gets the specified properties using the specified property set. </summary>
		/// <param name="format"> Describes the format to use. </param>
		/// <returns> The properties. </returns>
		public override object GetProperties( Type format )
		{
			format = format ?? DefaultPropertyType;

			// A null format falls back to PublicationProperties, and any base type of it, such as
			// object, also returns these properties.
			if( format.IsAssignableFrom( typeof( PublicationProperties ) ) ) return PublicationProperties;

			return base.GetProperties( format );
		}

		#endregion

		#region Privates

		/// <summary> Attempts to read the manifest from the specified filename. </summary>
		/// <param name="filename"> The filename. </param>
		/// <returns> An asynchronous result that yields a result or null. </returns>
		private async Task<ManifestResult> TryReadManifest( string filename )
		{
			ManifestResult manifest = null;

			var reader = SelectManifestReader( filename );

			if( reader != null ) {

				var mrp = new ManifestReaderParameters() { Path = Entry.Path.Concat( new[] { filename } ).ToArray() };

				// A read error is logged as a warning and the resource is skipped, so one bad
				// resource does not fail the whole listing.
				try {
					Trace( false, $"M4379-13: CHAT manifest resource {filename.Quote()} using [{reader.GetType().Name}] ...", mrp.ToDebugString() );

					// The content stream is disposed even when the reader throws.
					using( var s = await Entry.ReadContent( new[] { filename } ) ) {
						manifest = reader.Read( s, mrp );
					}
				}
				catch( Exception ex ) {
					Warning( true, $"W4379-15: manifest {mrp.Path.ToRootedPath().Quote()} reader error ignored: {ex.Message}", ex );
				}
			}
			else {
				Trace( false, $"M4379-14: manifest {filename.Quote()} not handled." );
			}

			return manifest;
		}

		/// <summary> Select a suitable manifest reader to use with the specified entry. </summary>
		/// <param name="name"> The name. </param>
		/// <returns> An IManifestReader. </returns>
		private IManifestReader SelectManifestReader( string name )
		{
			// The extension match ignores case, so ".CER" is treated like ".cer"; every other
			// extension has no reader.
			switch( System.IO.Path.GetExtension( name ).ToLower() ) {
				case ".cer":
					return new CertificateReader();
			}

			return null;
		}


		/// <summary>
		/// Copies every data member by reflection; both objects must share the members of the
		/// source's type.
		/// </summary>
		protected void CopyProperties( object from, object to )
		{
			foreach( var f in from.GetType().GetDataMembers() ) {
				var v = f.GetValue( from );
				f.SetValue( to, v );
			}
		}

		#endregion
	}
}
