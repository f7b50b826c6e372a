using System;

namespace Common
{
	/// <summary>Helpers on any object.</summary>
	public static class ObjectExtensions
	{
		/// <summary>
		/// Runs <paramref name="action"/> on the value; with <c>?.</c> it runs only when the value is
		/// not null.
		/// </summary>
		public static void Let<T>(this T value, Action<T> action)
		{
			if (null == action) throw new ArgumentNullException(nameof(action));
			action(value);
		}
	}
}
