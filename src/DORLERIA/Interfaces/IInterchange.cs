namespace DORLERIA.Interfaces
{
    /// <summary>A place change-sets are exchanged through: a location and the anchor they are filed under.</summary>
    public interface IInterchange
    {
        /// <summary>The location (repository URI) of the interchange.</summary>
        string Location { get; }
        /// <summary>The anchor key the change-sets are filed under.</summary>
        byte[] Anchor { get; }
    }
}
