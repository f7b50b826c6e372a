/*
 * Tells whether a FileMode can create a file: CreateNew, Create, OpenOrCreate and Append return
 * true; Open, Truncate and unknown values return false.
 */
using System.IO;

namespace DORLERIA.Extensions
{
    public static class FileModeExtensions
    {
        public static bool ShouldCreateNewFile(this FileMode mode)
        {
            switch (mode)
            {
                case FileMode.CreateNew:
                case FileMode.Create:
                case FileMode.OpenOrCreate:
                case FileMode.Append:
                    return true;
                default:
                    return false;
            }
        }
    }
}
