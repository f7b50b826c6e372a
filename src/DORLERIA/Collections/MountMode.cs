namespace DORLERIA.Collections
{
    public enum MountMode
    {
        Automatic = 0,
        OnDemand,
        Disabled
    }
}
