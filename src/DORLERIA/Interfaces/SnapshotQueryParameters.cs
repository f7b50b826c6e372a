/*
 * Parameter object for snapshot queries; it holds no settings.
 */
namespace DORLERIA.Interfaces
{
    public class SnapshotQueryParameters
    {
        public SnapshotQueryParameters()
        {
        }
    }
}
