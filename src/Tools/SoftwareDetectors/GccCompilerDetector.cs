/*
 * Detects gcc by running it with --version and parsing the version from the first output line. A
 * failure to run it is rethrown as an application exception, while a first line that does not
 * match only reports not found. The finally block submits the log entry whether detection
 * succeeds, fails or throws.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Common;

namespace Tools.SoftwareDetectors;

public class GccCompilerDetector : SoftwareDetector
{
	private string _version;

	public override string DisplayName => "GCC";

	public override string Version => _version;

	public override bool Detect()
	{
		bool found = false;
		ILogMessageTemplate logMessageTemplate = Log.CreateDebug().WithHeader("M2261-08: GCC detect ...");
		try
		{
			using (RedirectingProcessRunner redirectingProcessRunner = new RedirectingProcessRunner())
			{
				redirectingProcessRunner.FileName = "gcc";
				redirectingProcessRunner.Arguments = "--version";
				redirectingProcessRunner.Start();
				StreamReader streamReader = new StreamReader(redirectingProcessRunner.Output);
				string firstLine = streamReader.ReadLine();
				streamReader.ReadToEnd();
				// For a first line "gcc (build info) 9.4.0", group v captures 9.4.0; a leading
				// "real" or a trailing ".exe" on the name also matches.
				Match match = new Regex("^(real)?gcc(\\.exe)?\\s+\\([^\\)]*\\)\\s+(?<v>[^\\s]+)\\s*$", RegexOptions.IgnoreCase).Match(firstLine);
				if (match.Success)
				{
					_version = match.Groups["v"].Value;
					found = true;
				}
				logMessageTemplate = logMessageTemplate.WithSeverity(found ? LogSeverity.debug : LogSeverity.warning).WithHeader("M2261-08: GCC detect header {0} {1}.", firstLine.Quote(), found ? "found" : "not found");
			}
		}
		catch (Exception innerException)
		{
			logMessageTemplate = logMessageTemplate.WithHeader("E2261-09: GCC detect error:\n" + innerException.ToSummaryString());
			throw new ApplicationException("E2261-09: GCC detect error.", innerException);
		}
		finally
		{
			logMessageTemplate.Submit();
		}
		return found;
	}

	public override string GetExecutable(object spec)
	{
		return "gcc";
	}
}
