namespace DORLERIA.Security
{
    /// <summary>
    /// The privilege of a group member, ordered so that a larger value means more privilege; the values are those
    /// of the same roles in <see cref="DORLERIA.Publications.SharingRole"/>.
    /// </summary>
    public enum SecurityRole
    {
        Unspecified = 0,
        Reader,
        Contributor,
        Administrator,
        Owner
    }
}
