namespace DORLERIA.Collections.Data
{
    public enum MountState
    {
        Unspecified = 0,
        NotMounted,
        Mounting,
        Mounted,
        Failed,
        Blocked,
        Available,
        Unavailable
    }
}
