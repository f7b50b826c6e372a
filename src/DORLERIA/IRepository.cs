namespace DORLERIA
{
    /// <summary>A repository known by its location.</summary>
    public interface IRepository
    {
        /// <summary>Location of the repository.</summary>
        string Location { get; }
    }
}
