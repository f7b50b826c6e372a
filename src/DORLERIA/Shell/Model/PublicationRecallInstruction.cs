/*
 * Implements the recall command, which recalls the publication recorded in a path's manifest.
 * Parse accepts exactly one path and no options. ExecuteAsync resolves the actor from UserName and
 * loads the manifest entry for the path's segments from the manifest cache. It checks that a
 * manifest and a publication identifier exist, then queries the publisher for that source and
 * recalls the result as the actor. The recalled record count is printed, and when Verbose is set
 * both the query and recall results are logged.
 */
using DORLERIA.Publications;
using DORLERIA.Publications.Data;
using DORLERIA.Shell.Abstract;
using DORLERIA.Shell.Attributes;
using Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace DORLERIA.Shell.Model
{
	[CommandName("recall")]
	public class PublicationRecallInstruction 
		: InstructionModelAsync
	{
		public PathSpecModel Path { get; set; }

		public string UserName { get; set; }

		public static PublicationRecallInstruction Parse(
			IEnumerable<string> tokens)
		{
			int state = 1;
			var rt = new PublicationRecallInstruction();

			foreach (var token in tokens)
			{
				// state stays 1, so every token goes through this branch; a second path throws
				// instead of replacing the first.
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
					if (null == rt.Path)
					{
						rt.Path = new PathSpecModel(token);
					}
					else
					{
						throw new ArgumentException(
							$"E5107-20: only one path argument.");
					}
				}
			}
			return rt;
		}

		public override async Task ExecuteAsync(IInstructionContext ic)
		{
			var actor =
				ic.GetSecurity(
					this.UserName);

			this.Check(actor is not null,
				$"E5107-21: actor required.");
			this.Check(this.Path is not null,
				$"E5107-22: path argument required.");

			var mentry =
				await ic.Collections.ManifestCache.GetEntry(this.Path.Segments);
			var manifest = mentry.Manifest;

			this.Check(manifest is not null,
				$"E5107-15: manifest unavailable.");
			this.Check(manifest.PublicationIdentifier is not null,
				$"E5107-16: no publication-identifier.");

			IPublicationSource source =
				new ManifestPublicationSource(
					manifest,
					actor);

			var qp = await DORLERIAPublisher.Query(
				source, 
				null, 
				null);

			var rp = await DORLERIAPublisher.Recall(qp, actor);

			if (this.Verbose)
			{
				Log
					.CreateDebug()
					.WithHeader("M5107-18: publication recall instruction:")
					.WithFormattedData(qp)
					.WithFormattedData(rp)
					.Submit();
			}

			// The count prints empty when Results is null, since the null-conditional yields null.
			ic.Print($"U5107-19: publication recalled {(rp.Results?.Count)} record(s).");
		}
	}
}
