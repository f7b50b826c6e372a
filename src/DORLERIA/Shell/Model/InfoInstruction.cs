/*
 * Implements the info shell command, which prints what is known about one or more object paths.
 * Parse turns every token into a non-local PathSpecModel, and Execute walks the list in order,
 * calling ExecutePath for each. ExecutePath looks the object up through the context's projector
 * and prints its kind, name, size and file system. When the content carries a source string, it
 * also prints the parsed locator and its repository streams, and for non-local paths it prints the
 * details of the opened collection. A missing object ends the command with an exception, so later
 * paths are not reported.
 */
using DORLERIA.Collections;
using DORLERIA.Shell.Abstract;
using DORLERIA.Shell.Attributes;
using DORLERIA.Streams;
using Common;
using System.Collections.Generic;
using System.IO;

namespace DORLERIA.Shell.Model
{
	[CommandName("info")]
	public class InfoInstruction : InstructionModel
	{
		public List<PathSpecModel> PathList { get; }

		public static InfoInstruction Parse(IEnumerable<string> tokens)
		{
			var rt = new InfoInstruction();

			foreach (var token in tokens)
			{
				// Tokens starting with a dash are not treated as options here; they become paths
				// like any other token.
				rt.PathList.Add(new PathSpecModel(token, false));
			}

			return rt;
		}

		public InfoInstruction() : base()
		{
			this.PathList = new List<PathSpecModel>();
		}

        public override void Execute(IInstructionContext ic)
        {
            foreach (var path in this.PathList)
            {
				this.ExecutePath(ic, path);
            }
        }

		private void ExecutePath(IInstructionContext ic, PathSpecModel path)
		{
			var pathstr = path.PathString;
			ICollectionManagerEntry collection = null;

			var fs = ic.GetProjector(path.IsLocal, false);
			
			if (!path.IsLocal)
			{
				// Opened only for non-local paths; for local ones collection stays null, which
				// skips the collection block further down.
				collection = ic.Collections.OpenCollection(path.Segments, true);
			}

			var objectentry = fs.Stats(pathstr);

			if (objectentry is not null)
			{
				var istreamdata = objectentry.Content as IStreamContent;
				var source = istreamdata?.Source;

				ic.Print($"-- object information { pathstr.Quote() }:");
				ic.Print(new
				{
					objectentry.Kind,
					objectentry.Name,
					istreamdata?.FileSize,
					Filesystem = fs.ToString()
				}.ToDebugString());

				if (source is not null)
				{
					var locator = LocatorFormatter
						.FromSourceString(
							source, ic.GetRepository("."));

					if (locator is not null)
					{
						ic.Print(locator.ToDebugString());

						var locenm = new Streams.LocatorEnumerator()
							.WithLocator(locator);

						foreach (var stream in locenm.GetRepositoryStreams())
						{
							ic.Print(stream.ToDebugString());
						}
					}
				}

				if (collection is not null)
				{
					ic.Print(new
					{
						FileSystemType = fs.GetType().Name,
						RepositoryLocation = collection.MasterRepository?.Location,
						CollectionURI = collection.CollectionURI,
						CollectionURISHA256 = collection.CollectionURI.ToSHA256(),
						CollectionType = collection.ToString(),
						CollectionFileAlias = collection.FileName,
						CollectionIsWritable = collection.IsWritable
					}.ToDebugString());
				}
			}
			else
			{
				throw new FileNotFoundException(
					$"E4275-10: object { pathstr.Quote() } " +
					$"was not found.");
			}
			
			return;
		}
	}
}
