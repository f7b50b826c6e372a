/*
 * Gathers repository advertisements from a list of URIs and merges them into one collection.
 * GetAdvertisements puts AdditionalLocations first and the configured default locations after
 * them, unless a trace flag disables the defaults, then queries every location concurrently.
 * QueryAdvertisement dispatches on the URI scheme to a web, settings-file or embedded-resource
 * reader and turns any failure into an error on that source's collection, so one bad source does
 * not stop the others. AggregateResults then concatenates the results and gathers the errors.
 */
using DORLERIA.Configuration;
using DORLERIA.Diagnostics;
using DORLERIA.Repositories.Data;
using Common;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;

namespace DORLERIA.Repositories
{
    /// <summary>
    /// Collects repository advertisement from settings files, resources and web sites.
    /// </summary>
    public class RepositoryAdCollector
    {
        #region Instance

        public Common.Collections.OrderedSet<string> AdditionalLocations { get; }

        public IEnumerable<string> DefaultLocations => DORLERIAConfiguration.AdvertisementLocations;

        /// <summary>
        /// When null, ReadResource uses this class's own assembly.
        /// </summary>
        public Assembly ResourceAssembly { get; set; }

        #endregion

        #region Constructors

        public RepositoryAdCollector()
        {
            this.AdditionalLocations = new Common.Collections.OrderedSet<string>();
        }

		#endregion

		#region Traits

		private bool Verbose => ClassTrace.IsTraceEnabled(typeof(RepositoryAdCollector));

        /// <summary>
        /// A trace flag used as a switch: when it is enabled, only AdditionalLocations are queried.
        /// </summary>
        private bool DisableDefaultLocations => ClassTrace.IsTraceEnabled(typeof(Diagnostics.DORLERIADisableAdvertisementLocationsTraceFlag));

		#endregion

		#region Methods

		public override string ToString() => this.GetType().Name;

        protected void Trace(bool condition, LogSeverity severity, string message, params object[] data)
        {
            if (condition)
            {
                Log.Create(severity).WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
            }
        }

        protected void Trace(bool condition, string message, params object[] data)
        {
            if (condition)
            {
                this.Trace(condition, LogSeverity.debug, message, data);
            }
        }

		#endregion

		#region Operations

		public async Task<RepositoryAdCollection> GetAdvertisements()
        {
            List<Uri> locations = new List<Uri>();
            // A location string that is not a valid absolute URI throws here, before any source is
            // queried. It is not caught as a per-source error.
            locations.AddRange(this.AdditionalLocations.Select(e => new Uri(e)));
            if (!this.DisableDefaultLocations)
            {
                locations.AddRange(this.DefaultLocations.Select(e => new Uri(e)));
            }
			this.Trace(this.Verbose, "M5031-01: repository advertisement collector locations:", locations.ToSeparatorList("\n"));
            // Task.WhenAll keeps the input order. QueryAdvertisement catches its own errors, so a
            // failing source does not lose the other sources' results.
            RepositoryAdCollection[] sresults = await Task.WhenAll(locations.Select(this.QueryAdvertisement));
            RepositoryAdCollection result = this.AggregateResults(sresults);

            if (this.Verbose)
            {
                Log.Create(LogSeverity.debug).WithHeader("M4807-01: repository advertisement collector result:").WithData(locations.ToSeparatorList("\n")).WithFormattedData(result).Submit();
            }

            return result;
		}

        private static readonly List<RepositoryAdResult> NoResults = new List<RepositoryAdResult>();

        private RepositoryAdCollection AggregateResults(RepositoryAdCollection[] sresults)
        {
            RepositoryAdCollection result = new RepositoryAdCollection();
            // A source whose Results is null adds nothing.
            result.Results = sresults.SelectMany(r => r.Results ?? NoResults).ToList();
            IEnumerable<Exception> exceptions = sresults.Select(r => r.Error).OfType<Exception>();
            if (exceptions.Any())
            {
                // Example: three sources with one failure give the other two sources' results and
                // an AggregateException holding one inner error. With no failure, Error stays
                // unset.
                result.Error = new AggregateException(exceptions);
            }
            return result;
        }

        private async Task<RepositoryAdCollection> QueryAdvertisement(Uri location)
        {
            RepositoryAdCollection result;
            try
            {
				// Only https, settings and resource are handled. Any other scheme, including http,
				// throws and lands in the catch below.
				switch (location.Scheme)
                {
                    case "https":
                        result = await GetWebAdvertisement(location);
                        break;
                    case "settings":
                        result = await this.ReadSettingsFile(location);
                        break;
                    case "resource":
                        result = this.ReadResource(location);
                        break;
                    default:
                        throw new NotSupportedException("E4805-11: URI scheme " + location.Scheme.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " was not supported.");
                }
            }
            catch (Exception xerror)
            {
                result = new RepositoryAdCollection();
                xerror = xerror.PruneToSignificant();
                result.Error = new ApplicationException("W5031-02: repository advertisement source " + location.ToString().Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " failed.", xerror);
                // Logged as a warning regardless of Verbose.
                Trace(true, LogSeverity.warning, result.Error.Message, xerror);
            }
            // Set on both success and failure, so every collection names its source.
            result.Source = location.ToString();
            return result;
        }

        private RepositoryAdCollection ReadResource(Uri location)
		{
            // Only the last path segment is used as the resource name.
            string last = location.Segments.Last();
            RepositoryAdCollection result;
            Assembly resass = ResourceAssembly ?? this.GetType().Assembly;
            using (Stream f = resass.GetResourceStream(last))
            {
                result = RepositoryAdReader.Parse(f);
            }
            return result;
        }

        private async Task<RepositoryAdCollection> ReadSettingsFile(Uri location)
        {
            string path = location.Segments.ToPath();
            // Relative paths are resolved against the configured settings directory.
            path = Path.IsPathRooted(path) ? path : Path.Combine(DORLERIAConfiguration.SettingsDirectory, path);

            RepositoryAdCollection result;
            using (Stream input = File.OpenRead(path))
            using (Stream content = new MemoryStream())
            {
                await input.CopyToAsync(content);
                // CopyToAsync leaves the memory stream at its end. Rewinding lets the parser read
                // from the start.
                content.Position = 0;
                result = RepositoryAdReader.Parse(content);
            }
            return result;
        }

        private async Task<RepositoryAdCollection> GetWebAdvertisement(Uri location)
        {
            RepositoryAdCollection result;
            // A new HttpClient is created and disposed for each request.
            using (HttpClient client = new HttpClient())
            using (Stream content = await client.GetStreamAsync(location))
            {
                result = RepositoryAdReader.Parse(content);
            }
            return result;
        }

        #endregion

    }
}
