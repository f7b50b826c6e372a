namespace DORLERIA.Replication
{
    public enum ReplicatorState
    {
        Setup = 0,
        Ready,
        NotFound,
        Unavailable,
        Failed
    }
}
