namespace DORLERIA.Publications.Data
{
    public enum MessageDisposition
    {
        Received = 0,
        Sent
    }
}
