/*
 * Implements the publication-status command (alias ps), which reports publication records either
 * from path manifests or from the publication manager. Parse sorts each non-option token: tokens
 * that IsValidPublicationIdentifier accepts go into an ordered set, and the rest become non-local
 * paths. ExecuteAsync first prints, for each path in order, the manifest's publications, a
 * no-publications message, or a manifest-unavailable warning. Then, if any identifiers were given,
 * it searches the publication manager for each of them.
 */
using DORLERIA.Publications;
using DORLERIA.Publications.Data;
using DORLERIA.Shell.Abstract;
using DORLERIA.Shell.Attributes;
using Common;
using Common.Collections;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace DORLERIA.Shell.Model
{
    [CommandName("publication-status", "ps")]
    class PublicationStatusInstruction
        : InstructionModelAsync
    {
        public List<PathSpecModel> PathList { get; }
		public OrderedSet<string> PublicationIdentifiers { get; }

        public PublicationStatusInstruction()
            : base()
        {
            this.PathList = new List<PathSpecModel>();
			this.PublicationIdentifiers = new OrderedSet<string>();
		}

        public static PublicationStatusInstruction Parse(
            IEnumerable<string> tokens)
        {
            int state = 1;
            var rt = new PublicationStatusInstruction();

            foreach (var token in tokens)
            {
                if (1 == state)
                {
                    if (token.StartsWith("-"))
                    {
                        switch (token)
                        {
                            default:
                                throw new ArgumentException(
                                    $"E4520-09: option " +
                                    $"{ token.Quote() } " +
                                    $"was not supported.");
                        }
                    }

                    // The identifier test comes first, so a token that passes it is never treated
                    // as a path.
                    if (PublicationOperations.IsValidPublicationIdentifier(token))
                    {
                        rt.PublicationIdentifiers.Add(token);
                    }
                    else
                    { 
                        rt.PathList.Add(new PathSpecModel(token));
                    }
                }
            }
            return rt;
        }

        public override async Task ExecuteAsync(IInstructionContext ic)
        {
            foreach (var path in this.PathList)
            {
                var mentry = 
                    await ic.Collections.ManifestCache.GetEntry(path.Segments);
				var manifest = mentry.Manifest;

                if (manifest is not null)
                {
                    var prlist = manifest.Publications;

                    // A manifest whose Publications is null prints nothing at all, unlike an empty
                    // list, which prints the no-publications message.
                    if (prlist is not null)
                    {
						if (prlist.Any())
						{
							ic.PrintPublicationResults(prlist);
						}
						else
						{
							ic.Print(
								$"M4523-10: no publications.");
						}
					}
				}
				else
				{
					ic.Print(
						$"W4523-11: manifest unavailable.");
				}
            }
			
			if (this.PublicationIdentifiers
                .Any())
			{
				await this.SearchPublicationManager(ic);
			}
        }

		private async Task SearchPublicationManager(IInstructionContext ic)
		{
			// The manager is fetched only when identifiers exist, since ExecuteAsync skips this
			// method otherwise.
			ic.Collections.GetService(out IPublicationManager pubman);

			foreach (var pubid in this.PublicationIdentifiers)
            {
                var psr = await pubman.Search(pubid);

                // A null search result is reported as not found, and the loop moves on to the next
                // identifier.
                if (psr is null)
                {
                    ic.Print(
                        $"W5105-02: publication { pubid.Quote() } was not found."
						);
                }
                else
                { 
                    ic.PrintPublicationRecord(psr);
                }
			}
		}
	}
}
