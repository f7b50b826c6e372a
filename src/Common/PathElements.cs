/*
 * A list of path names parsed from a string or taken ready-made, with helpers that rejoin them
 * with "/". Parsing accepts both '/' and '\' as separators, trims each name and drops empty and
 * "." names, so " a//./b\c " becomes a, b, c. Any ".." name throws. A null path gives an empty
 * list, and the file and directory helpers throw on an empty list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Common
{
	public class PathElements : List<string>
	{
		/// <summary>Names already split, taken as they are (see <see cref="PathBuilder.Parse"/>).</summary>
		public PathElements ( IEnumerable<string> names ) : base(names)
		{
		}

		public PathElements ( string path )
		{
			if( path != null )
			{
				var names = path.Split('/', '\\').Where(e => 0 < e.Trim().Length).Select(e => e.Trim()).Where(e => 0 < e.Length && e != ".");

				if( names.Any(e => e == "..") )
					throw new ArgumentException("E2244-12: parent directory operator '..' not allowed in this context.");

				AddRange(names);
			}
		}


		public string GetFileName()
		{
			if( 0 < Count )
			{
				return this.Last();
			}
			else
			{
				throw new ArgumentException("specified path is empty.");
			}
		}

		public string GetDirectoryName()
		{
			if( 0 < Count )
			{
				return PathBuilder.CombineNames(this.Take(Count - 1), "/");
			}
			else
			{
				throw new ArgumentException("specified path is empty.");
			}
		}

		public string GetPath()
		{
			return PathBuilder.CombineNames(this, "/");
		}
	}
}
