/*
 * Lists the compiler and build tool types in one private static array; the class has no other
 * members.
 */
namespace Tools.Build
{
	using System;

	internal class TOOLS_BUILD_ComponentTypeSet
	{
		private static readonly Type[] _type =
			new Type[]
			{
				typeof(CCompiler),
				typeof(GnuCCompiler),
				typeof(VisualCCompiler),

				typeof(LibraryBuilder),
				typeof(LibraryDetector),
				typeof(AndroidMkFromMsBuild),
			};
	}
}
