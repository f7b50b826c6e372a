
/*
 * Manifest trace switch markers; the verbose flag derives from the base flag.
 */
namespace DORLERIA.Diagnostics
{
    public class DORLERIAManifestTraceFlag { }
    public class DORLERIAManifestVerboseTraceFlag : DORLERIAManifestTraceFlag { }

}
