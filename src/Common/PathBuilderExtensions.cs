using System.Collections.Generic;
using System.IO;
using System.Linq;



namespace Common
{
	public static class PathBuilderExtensions
	{
		public static string[] SplitPath(this string s)
		{
			return PathBuilder.Parse(s).ToArray();
		}

		/// <summary>
		/// Joins path names with slashes (see <see cref="PathBuilder.CombineNames"/>).
		/// </summary>
		public static string CombineNames(this IEnumerable<string> names)
		{
			return PathBuilder.CombineNames(names, "/");
		}

		public static string CombinePath(this IEnumerable<string> elist)
		{
			return PathBuilder.CombineNames(elist, "/");
		}

		/// <summary>
		/// Joins path elements with the platform's directory separator.
		/// </summary>
		public static string ToPlatformPath(this IEnumerable<string> elist)
		{
			return string.Join(Path.DirectorySeparatorChar.ToString(), elist);
		}

		public static string MakeAbsolutePath(this string path)
		{
			// Relative paths are taken against the current working directory, so the result
			// depends on process state.
			if( Path.IsPathRooted(path) == false )
			{
				path = Path.Combine(Directory.GetCurrentDirectory(), path);
			}

			// Also collapses "." and ".." segments.
			return Path.GetFullPath(path);
		}
	}
}
