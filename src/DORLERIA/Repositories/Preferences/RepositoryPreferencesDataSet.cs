/*
 * Groups one LocationTable and one StorageTable under a DataSet named RepositorySettings; both are
 * created once in the constructor.
 */
using System.Data;

namespace DORLERIA.Repositories.Preferences {

    public class RepositoryPreferencesDataSet : DataSet {
        public RepositoryPreferencesDataSet() : base("RepositorySettings") {
            Tables.Add(Locations = new LocationTable());
            Tables.Add(Storages = new StorageTable());
        }
        public LocationTable Locations { get; }
        public StorageTable Storages { get; }
    }
}
