/*
 * Picks the gcc detector on Unix platforms and the Visual C++ detector on every other platform.
 */
using System;

namespace Tools.SoftwareDetectors;

public class CppCompilerDetectorFactory
{
	public ISoftwareDetector GetCompiler()
	{
		switch (Environment.OSVersion.Platform)
		{
		case PlatformID.Unix:
			return new GccCompilerDetector();
		default:
			return new MicrosoftCppCompilerSoftwareDetector();
		}
	}
}
