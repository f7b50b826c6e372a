/*
 * Implements the search command. Parse gathers keywords, repositories and flags. ExecuteAsync
 * hashes each keyword with ToSHA256, unions those hashes with Anchors, and runs a SearchTask over
 * the chosen repositories using the context's RAC for the current security context. Repositories
 * come from the context's search set with -*, otherwise from the -r list, falling back to the
 * context defaults. The result is stored in Result and printed unless the context is silent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using DORLERIA.Shell.Attributes;
using DORLERIA.Shell.Abstract;

using Common;

using DORLERIA.Repositories;

using Common.Collections;
using DORLERIA.Publications.Data;
using DORLERIA.Publications;
using DORLERIA.Repositories.Data;

namespace DORLERIA.Shell.Model
{
    [CommandName("search")]
    public class SearchInstruction : InstructionModelAsync
    {
        /// <summary>
        /// Raw anchor bytes searched alongside keyword hashes; Parse never fills this list.
        /// </summary>
        public List<byte[]> Anchors { get; }
        /// <summary>
        /// A set, so a keyword repeated on the command line is hashed and searched once.
        /// </summary>
        public HashSet<string> Keywords { get; }
        public OrderedSet<IRepositoryLocator> Repositories { get; }
        public PublicationSearchResult Result { get; private set; }
        public bool SearchAll { get; set; }
        public bool ShowExtended { get; set; }

        public SearchInstruction()
        {
            this.Anchors = new List<byte[]>();
            this.Keywords = new HashSet<string>();
            this.Repositories = new OrderedSet<IRepositoryLocator>();
        }

        public static SearchInstruction Parse ( IEnumerable<string> tokens)
        {
            int state = 1;

            var si = new SearchInstruction();

            // State 1 reads switches and keywords. State 2 reads the single repository following
            // -r and then returns to state 1.
            foreach ( var t in tokens ) if ( 1 == state )
                {
                    if ( t.StartsWith ( "-" ) ) switch ( t )
                        {
                            case "-r":
                                state = 2;
                                break;
                            case "-v":
                                si.SetVerbose ( true );
                                break;
                            case "-*":
                            case "--all":
                                si.SearchAll = true;
                                break;
                            case "-p": // --page
                                si.ShowExtended = true;
                                break;
                            default:
                                throw new ArgumentException ( "E4523-08: option " + t.Quote() + " was not accepted." );
                        }
                    else si.Keywords.Add ( t );
                }
            else if ( 2 == state )
                {
                    si.Repositories.Add ( RepositoryManager.Instance.GetRepositoryLocator ( t ) );
                    state = 1;
                }

            return si;
        }

        public override async Task ExecuteAsync ( IInstructionContext ic )
        {
            var security = ic.GetSecurity(null, false);

            IEnumerable<IRepositoryLocator> repositories;

            // -* overrides any -r repositories. Without it, an empty -r list falls back to the
            // context defaults.
            if ( SearchAll ) repositories = ic.GetSearchRepositories ();
            else repositories = Repositories.Any() ? Repositories : ic.GetDefaultRepositories();

            // For example, a search with no -r when the context has no default repositories throws
            // E4523-11.
            if ( !repositories.Any() )
            {
                throw new ArgumentException ( "E4523-11: repository required." );
            }

            if ( Verbose )
            {
                // In verbose mode each repository location is printed on its own line, prefixed
                // with "- ".
                ic.Print ( "- " + repositories.Select ( e => e.Location ).ToSeparatorList ( "\n- " ) );
            }

            // Keywords are matched by their SHA-256 hashes, so the search compares hashed anchors
            // rather than plain text.
            var anchors =  Keywords.Select ( e => e.ToSHA256() ).Union ( Anchors ).ToArray();

            var result = new SearchTask( ic.GetRAC(security) ).WithRepositories( repositories ).WithAnchors ( anchors ).Start().Result;
            
            Result = result;

            if (!ic.IsSilent)
            {
                // The count printed is the number of manifests in the result.
                ic.Print ( "D5132-04: search found " + result.Manifests.Length + " result(s):" );
                await ic. PrintSearchResult ( result, ShowExtended );
            }
        }
    }
}
