namespace DORLERIA.Local
{
    /// <summary>
    /// Provides the information about the local directory an object is anchored in.
    /// </summary>
    public interface ILocalFileInformationSource
    {
        /// <summary>
        /// Gets the local anchor, or null while not opened.
        /// </summary>
        LocalFileInformation LocalInfo { get; }
    }
}
