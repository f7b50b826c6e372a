/*
 * Lists the detector interface, the detector classes, the browser version helper and the compiler
 * detector factory in a static type array.
 */
using System;
using Tools.SoftwareDetectors;

namespace Tools.Configuration.Components;

internal class TOOLS_DETECTORS_ComponentTypeSet
{
	private static readonly Type[] _types = new Type[7]
	{
		typeof(ISoftwareDetector),
		typeof(BrowserDetector),
		typeof(BrowserVersionConfigurator),
		typeof(CppCompilerDetectorFactory),
		typeof(GccCompilerDetector),
		typeof(MicrosoftCppCompilerSoftwareDetector),
		typeof(MicrosoftDotNetFrameworkDetector)
	};
}
