/*
 * Holds the counts of created and updated objects, plus the template's application name and
 * version.
 */
namespace Common.Data
{
    public class SqlSchemaInstallerResult
    {
        public int NumberOfElementsCreated;
        public int NumberOfElementsUpdated;

        public string Application;
        public string Version;
    }
}
