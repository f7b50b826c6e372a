namespace DORLERIA.Repositories.Data {

    /// <summary>Encapsulates the retention options of a publication write.</summary>
    public class RepositoryRetentionParameters {
        /// <summary>Name of the retention policy.</summary>
        public string PolicyName;
    }
}
