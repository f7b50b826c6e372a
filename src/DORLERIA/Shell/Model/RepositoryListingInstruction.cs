/*
 * Implements the repository-listing command, which either prints repository preference settings or
 * lists monitored repositories. Parse turns switches into a chained filter, flags and explicit
 * repositories. ExecuteAsync can first enlist extra locators into the shared repository monitor,
 * from advertisement groups or from the advertisement collector. It then reads monitor entries,
 * restricted by user and by the chosen locations, and keeps those that pass the filter in Results
 * before printing them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using DORLERIA.Shell.Attributes;
using DORLERIA.Shell.Abstract;

using Common;


using DORLERIA.Repositories.Data;
using DORLERIA.Repositories;

namespace DORLERIA.Shell.Model
{
    [CommandName("repository-listing", "lr", "repository-list")]
    public class RepositoryListingInstruction : InstructionModelAsync
    {
        public string ActorUserName { get; set; }
        /// <summary>
        /// Each filter switch passes the current value into BuildRepositoryFilter, so filters
        /// chain. Null means every entry passes.
        /// </summary>
        public RepositoryFiltering.RepositoryFilterMethod Filter { get; set; }
        /// <summary>
        /// Has no setter and Parse never adds to it; entries come only from code holding the
        /// instance.
        /// </summary>
        public List<string> IncludeAdvertisementGroups { get; }
        public bool IncludeAll { get; set; }
        public bool IncludeStatus {  get; set; }
        public bool IncludeAdvertisements {  get; set; }
        public bool ShowManifest { get; set; }
        /// <summary>
        /// Set by -x or -*; it drops the per-user restriction from the monitor query.
        /// </summary>
        public bool ShowAll { get; set; }
        public bool ShowPreferences { get; set; }
        public List<IRepositoryLocator> Repositories { get; }
        public RepositoryMonitorStatus[] Results { get; private set; }

        public RepositoryListingInstruction()
        {
            this.Repositories = new List<IRepositoryLocator>();
            IncludeAdvertisementGroups = new List<string>();
        }

        public static RepositoryListingInstruction Parse ( IEnumerable<string> tokens)
        {
            // State 1 reads switches and bare repository names, state 2 reads the actor after -a,
            // and state 3 reads one repository after -r. The -fs switch moves to state 4, whose
            // tokens build ServicesAll filters.
            int state = 1;

            var rli = new RepositoryListingInstruction();

            foreach ( var t in tokens ) switch ( state )
            {
                case 1:
                    // A token without a leading dash is looked up as a repository, so "-r name"
                    // and a bare "name" add the same locator.
                    if ( t.StartsWith("-") ) switch ( t )
                    {
                        case "-a": // authenticated-as
                            state = 2;
                            break;
                        case "-fw": // filter-writable
                            // Filters wrap the previous Filter, so "-fw -fh" applies both the
                            // writable and the home-service conditions.
                            rli.Filter = RepositoryFiltering.BuildRepositoryFilter ( "Writable", "", rli.Filter );
                            break;
                        case "-fh":
                            rli.Filter = RepositoryFiltering.BuildRepositoryFilter ( "ServicesAll", "cube/home-5028", rli.Filter );
                            break;
                        case "-fs": // filter-service
                            state = 4;
                            break;
                        case "-p": // manifest
                            rli.ShowManifest = true;
                            break;
                        case "-r": // repository
                            state = 3;
                            break;
                        case "-s":
                            rli.IncludeStatus = true;
                            break;
                        case "-l":
                            rli.IncludeAdvertisements = true;
                            break;
                        case "-u":
                            rli.ShowPreferences = true;
                            break;
                        case "-x":
                        case "-*":
                            rli.ShowAll = true;
                            break;
                        default:
                            throw new ArgumentException ( "E4503-04: repository listing switch " + t.Quote() + " was not accepted." );
                    }
                    else rli.Repositories.Add ( RepositoryManager.Lookup ( t ) );
                    break;
                case 2:
                    rli.ActorUserName = t;
                    state = 1;
                    break;
                case 3:
                    rli.Repositories.Add ( RepositoryManager.Lookup ( t ) );
                    state = 1;
                    break;
                case 4:
                    rli.Filter = RepositoryFiltering.BuildRepositoryFilter ( "ServicesAll", t, rli.Filter );
                    break;
            }

            return rli;
        }
        public override async Task ExecuteAsync ( IInstructionContext ic )
        {
            var monitor = ic.Collections.Repositories;

            if ( IncludeAdvertisementGroups.Any() )
            {
                // Locators are enlisted before the monitor is read, so advertised repositories
                // appear in the same listing.
                monitor.Enlist ( EvaluateAdvertisementGroups ( IncludeAdvertisementGroups ) );
            }
            if ( IncludeAdvertisements ) await GetAdvertisements ( monitor );

            // The actor may be null when no user is resolved, hence the null-conditional below.
            var actor = ic.GetSecurity(ActorUserName, false);

            if ( ShowPreferences )
            {
                var rpm = ic.Collections.TryGetService <IRepositoryPreferences> ();

                if ( rpm != null )
                {
                    // The null argument is cast to select the RepositoryQuery overload of
                    // GetSettings.
                    var settings = await rpm.GetSettings((RepositoryQuery)null);

                    if ( ic.WantsOutput ) ic.PrintRepositorySettings ( settings );
                }
                else throw new NotSupportedException ( "E4981-07: repository-preferences manager not available." );
            }
            else
            {
                var queryp = new RepositoryMonitorQueryParameters();

                // With ShowAll the query has no user; otherwise it uses the actor's name, or null
                // when there is no actor.
                queryp.ForUserName = ShowAll ? null : actor?.UserName;
                
                if ( Repositories.Any() )
                {
                    // Restricts the monitor read to the locators collected by Parse, compared with
                    // List.Contains.
                    queryp.LocationFilter = r => Repositories.Contains ( r );
                }

                var allresults = await monitor.ReadMonitors ( queryp );

                // A missing filter is replaced by one that accepts every entry.
                RepositoryFiltering.RepositoryFilterMethod filtermethod = Filter ?? (r => true);

                Results = allresults.Where ( r => filtermethod ( r ) ) .ToArray ();

                if ( ic.WantsOutput ) ic.PrintRepositoryStatus ( Results, ShowManifest );
            }
        }

        private IRepositoryLocator [] LookupLocators ( RepositoryAdCollection c )
        {
            // Turns each advertised repository URI into a locator through
            // RepositoryManager.Lookup.
            return c.Results.Select ( r => r.RepositoryURI ).Select ( u => RepositoryManager.Lookup ( u ) ).ToArray();
        }

        private async Task GetAdvertisements ( IRepositoryMonitor monitor )
        {
            var adcol = await new RepositoryAdCollector().GetAdvertisements();
            

            monitor.Enlist(LookupLocators ( adcol ) );
        }

        /// <summary>
        /// This iterator runs lazily, when Enlist enumerates it, so warnings for unsupported groups
        /// appear at that point. Only "default" and its qualified built-in name map to a locator.
        /// </summary>
        IEnumerable<IRepositoryLocator> EvaluateAdvertisementGroups ( IEnumerable<string> groups )
        {
            foreach ( var group in groups ) if ( group == "quasadex:built-in:AdvertisementGroup:default" || group == "default" )
                {
                    yield return RepositoryManager.Lookup ( "https://repository.example:37009" );
                }
            else Warning ( true, "W4702-10: advertisement group " + group.Quote() + " was not supported." );
        }
    }
}
