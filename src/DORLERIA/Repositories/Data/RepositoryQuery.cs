namespace DORLERIA.Repositories.Data {

    #region Public types

    /// <summary>Describes a query for access services provided by DORLERIA repository.</summary>
    public class RepositoryQuery {
        /// <summary>Filters results to match this location address.</summary>
        public string Location;

        /// <summary>Filters results to indicate if the location is set as a search repository.</summary>
        public bool IsSearchRepository;

        /// <summary>Filters results to specify availability of the specified feature in the repository.</summary>
        public RepositoryFeature IsFeatureSupported;
    }
    #endregion
}
