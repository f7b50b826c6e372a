/*
 * Hands out increasing numbers, atomically across threads, starting at 1; GetNextTag prefixes the
 * next number with "#".
 */
using System.Threading;



namespace Common
{
	public static class ObjectNumberFactory
	{
		static int _seed;

		public static int GetNextID ()
		{
			return Interlocked.Increment(ref _seed);
		}


		public static string GetNextTag ()
		{
			return "#" + GetNextID().ToString();
		}
	}
}
