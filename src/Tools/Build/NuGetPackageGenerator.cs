/*
 * Target platforms and C compiler products, each enum starting with a generic or unspecified
 * member.
 */
namespace Tools.Build
{
    public enum LibraryPlatform
    {
        Unspecified,
        
        Windows,
        
        Linux 
    }

    public enum CCompilerProduct
    {
        Generic,
        
        GCC,

        MSVC
    }
}
