using System;

namespace DORLERIA.Repositories.Data {

    /// <summary>Encapsulates the filters applied when querying monitored repositories.</summary>
    public class RepositoryMonitorQueryParameters {
        /// <summary>The user name for which the query is made.</summary>
        public string ForUserName;

        /// <summary>Filters results to the repository locations accepted by this function.</summary>
        public Func<IRepositoryLocator, bool> LocationFilter;
    }
}
