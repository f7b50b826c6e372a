/*
 * Base for certificate chain validators in which a subclass supplies the chain and its status
 * flags, and success means a non-null chain. IsValid reads CertificateChain directly. Build reads
 * it inside a try, so an exception from a subclass getter becomes a logged warning and a false
 * result. The Trace and Warning helpers share one log format, with a header holding the
 * validator's type name. The Verbose and ShowSummary switches read the trace flags on every
 * access.
 */
namespace DORLERIA.Security.Abstract
{
	using DORLERIA.Diagnostics;
	using Common;
	using System;
	using System.Collections.Generic;
	using System.Security.Cryptography.X509Certificates;

	public abstract class ChainValidator
		: IChainValidator
	{
		public ChainOptions Options { get; set; } = new ChainOptions();

		public bool IsValid => CertificateChain != null;

		public abstract X509Certificate2[] CertificateChain { get; }

		public abstract IEnumerable<X509ChainStatusFlags> Status { get; }

		protected virtual bool Verbose => ClassTrace.IsTraceEnabled( typeof( DORLERIACertificateChainTraceFlag ) );
		protected virtual bool ShowSummary => ClassTrace.IsTraceEnabled( typeof( DORLERIACertificateSummaryTraceFlag ) );
		/// <summary>
		/// Warnings are shown only when verbose tracing is on, unless a subclass overrides this.
		/// </summary>
		protected virtual bool ShowWarnings => Verbose;

		public override string ToString() => this.GetType().Name;



		/// <summary>
		/// Nothing is logged when condition is false. ToString returns the type name, which is
		/// padded left-aligned to 30 characters so messages from different validators line up.
		/// </summary>
		protected void Trace( bool condition, LogSeverity severity, string message, params object[] data )
		{
			if( condition )
			{
				Log.Create( severity )
					.WithHeader( "[{0,-30}] {1}", this, message )
					.WithData( data )
					.Submit();
			}
		}

		protected void Trace( bool condition, string message, params object[] data )
		{
			Trace( condition, LogSeverity.debug, message, data );
		}

		protected void Warning( bool condition, string message, params object[] data )
		{
			if( condition )
			{
				Trace( true, LogSeverity.warning, message, data );
			}
		}

		protected void Warning( string message, params object[] data )
		{
			Trace( true, LogSeverity.warning, message, data );
		}

		/// <summary>
		/// A null name becomes empty. A 50-character name becomes its first 37 characters plus
		/// "...", which is 40 characters; a 40-character name is kept unchanged.
		/// </summary>
		protected string TruncateNameForTrace( string argument )
		{
			//Check whether argument is null
			argument = argument == null ? string.Empty : argument;

			//Show only first few characters when length is more than 40
			argument = argument.Length > 40 ? argument.Substring( 0, 37 ) + "..." : argument;
			return argument;
		}

		protected virtual void PostValidateChain( X509Certificate2[] list, X509Chain chain )
		{
			// does nothing, override as needed to add extensions
		}

		public bool Build()
		{
			try
			{
				// A chain that could not be built is null: the build failed.
				return this.CertificateChain != null;
			}
			catch( Exception ex )
			{
				// The exception object goes in the log data, so its details appear along with the
				// message.
				Warning( "W4812-07: chain validation failed: " + ex.Message, ex );
				return false;
			}
		}
	}
}
