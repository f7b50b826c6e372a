
/*
 * Browser detector that always reports detection, has no version and returns a fixed executable
 * name.
 */
namespace Tools.SoftwareDetectors;

public class BrowserDetector : SoftwareDetector
{
	public override string DisplayName => "Web Browser";

	public override string Version => null;

	public override bool Detect()
	{
		return true;
	}

	public override string GetExecutable(object argument)
	{
		return "chrome.exe";
	}
}
