namespace DORLERIA.Collections.Abstract
{
    public enum ClientStatusCode
    {
        Unspecified = 0,
        ClientConnected,
        NotOperational
    }
}
