/*
 * Supplies the LibraryBuilder base with the fixed settings for building the cursor library: its
 * project file, the installed DLL name, and source locations read from LibrarySettings. ToString
 * reports the runtime type name.
 */
using Tools.Build;
using SOLDATRA.Interop;

namespace SOLDATRA.CodeGeneration
{
    public
    class SoldaTraLibraryBuilder
        : LibraryBuilder
    {
        public override
        string LibraryProjectFileName => "SOLDATRA.CursorLibrary.vcxproj";

        public override 
        string InstallFileName => "libdb.dll";
        
        public override
        string LibrarySourceProjectRelativeURL =>
            LibrarySettings.LibrarySourceProjectRelativeURL;

        public override
        string LibrarySourceDistributionURL =>
            LibrarySettings.LibrarySourceDistributionURL;


        public
        override
        string ToString()
            => GetType().Name;
    }
}
