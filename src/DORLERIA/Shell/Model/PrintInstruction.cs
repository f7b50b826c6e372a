/*
 * Implements the print command (aliases type and cat), which writes each listed file to the shell
 * either as UTF-8 text or, with -x, as a hex dump. Files are opened through the context for
 * reading and handled in order, so an exception on one file stops the rest.
 */
using DORLERIA.Shell.Abstract;
using DORLERIA.Shell.Attributes;
using Common;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace DORLERIA.Shell.Model
{
	[CommandName("print", "type", "cat")]
	public class PrintInstruction : InstructionModel
	{
		public List<PathSpecModel> PathList { get; }

		public bool ShowHexDump { get; set; }

		public PrintInstruction() : base()
		{
			this.PathList = new List<PathSpecModel>();
		}

		public PrintInstruction WithPath(string path)
		{
			this.PathList.Add(new PathSpecModel(path, false));
			return this;
		}

		public static PrintInstruction Parse(IEnumerable<string> tokens)
		{
			bool islocal = false;
			var rt = new PrintInstruction();

			foreach (var token in tokens)
			{
				if (token.StartsWith("-"))
				{
					switch (token)
					{
						case "-l":
							// -l applies only to the next path token and is reset after it, e.g.
							// "-l a b" makes a local and b non-local.
							islocal = true;
							break;
						case "-x":
							// -x applies to every path, wherever it appears among the tokens.
							rt.ShowHexDump = true;
							break;
						default:
							throw new ArgumentException(
								$"E4522-01: option " +
								$"{ token.Quote() } " +
								$"was not supported.");
					}
				}
				else
				{
					rt.PathList.Add(new PathSpecModel(token, islocal));
					islocal = false;
				}
			}

			return rt;
		}

		public override void Execute(IInstructionContext ic)
		{
			foreach (var path in this.PathList)
			{
				using (var stream = ic.OpenFile(path, FileMode.Open, FileAccess.Read))
				{
					if (!this.ShowHexDump)
					{
						using (var sreader = new StreamReader(stream, Encoding.UTF8))
						{
							var textbuf = sreader.ReadToEnd();

							if (0 < textbuf.Length)
							{
								ic.Print(textbuf);
							}
							else
							{
								this.Warning(true,
									$"M4947-09: file is empty.");
							}
						}
					}
					else
					{
						ic.Print(HexDump.Convert(stream));
					}
				}
			}
		}
	}
}
