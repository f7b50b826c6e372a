/*
 * Describes a shell path by its original string, its segments, and whether it is local or in the
 * DORLERIA store. Segments are computed lazily: they are parsed from the string via
 * PathBuilder.Parse, or taken as given when the instance is built from segments, in which case the
 * string is rebuilt with ToPath. The static helpers build new instances from segment sequences to
 * get a container or to combine paths.
 */
using Common;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DORLERIA.Shell.Model
{
	public class PathSpecModel
	{
		private readonly Lazy<string[]> _segments;

		public string PathString { get; }
		public string FileName => Path.GetFileName(PathString);
		public string[] Segments => _segments.Value;

		public bool IsLocal { get; }

		public bool IsRelative { get; }


		/// <summary>
		/// An empty, non-local path with no segments; IsRelative stays false.
		/// </summary>
		public PathSpecModel()
		{
			this.PathString = "";
			this._segments =
				new Lazy<string[]>(()
					=> new string[] { });
		}

		public PathSpecModel(
			string path, 
			bool islocal = false)
		{
			this.PathString = path;
			this.IsLocal = islocal;

			this.IsRelative =
				!Path.IsPathRooted(path);

			this._segments =
				new Lazy<string[]>(() =>
					PathBuilder
						.Parse(this.PathString)
						.ToArray());
		}

		public PathSpecModel(
			string[] segments,
			bool islocal = false)
		{
			this.IsLocal =
				islocal;
			this._segments =
				new Lazy<string[]>(() => segments);
			this.PathString =
				this.Segments.ToPath();
		}

		public static PathSpecModel FromPath(
			IEnumerable<string> segments, 
			bool islocal = false)
		{
			return
				new PathSpecModel(
					segments.ToArray(),
					islocal);
		}

		public static PathSpecModel GetContainer(PathSpecModel source)
		{
			var slen = source.Segments.Length;

			// With no segments the source is returned unchanged; otherwise the last segment is
			// dropped and the result is non-local, e.g. [a, b] gives [a].
			return
				0 < slen ?
				FromPath(
					source.Segments.Take(slen - 1),
					false) :
				source;
		}

		public static PathSpecModel Combine(PathSpecModel root, PathSpecModel rpath)
		{
			// An absolute rpath is returned as is; a relative one is appended to root's segments
			// and takes root's locality.
			return
				rpath.IsRelative ? FromPath(
					root.Segments.Concat(
						rpath.Segments),
					root.IsLocal) :
				rpath;
		}

		public static PathSpecModel Combine(PathSpecModel root, params string[] segments)
		{
			return
				FromPath(
					root.Segments
						.Concat(segments),
					root.IsLocal);
		}

		public override string ToString()
		{
			return
				$"{ GetType().Name }(" +
				$"{ (IsLocal ? "local:" : "dorleria:") }" +
				$"{ PathString })";
		}
	}
}
