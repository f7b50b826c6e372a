/*
 * Builds a pipe name from the prefix "mif", the MIManager singleton's management domain id and a
 * process id.
 */
using System.Linq;
using static Common.StringExtensions;

namespace MIF.Converters
{
    public class MIPipeNameGenerator
    {
        public static string GetPipeName(int processid)
        {
            string[] parts =
            {
                "mif",
                MIManager.Instance.ManagementDomainID,
                processid.ToString()
            };
        
            // OfType<string> removes a null domain id, so only non-null parts are passed to
            // ToSeparatorList with "-".
            return parts.OfType<string>().ToSeparatorList("-");
        }
    }
}
