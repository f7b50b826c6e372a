namespace Security.Protection.Streams
{
    /// <summary>
    /// Creates key streams: a new one with a fresh IV, or the one an IV stands for.
    /// </summary>
    public interface IKeyStreamFactory
    {
        IKeyStream CreateKeyStream();

        IKeyStream OpenKeyStream(byte[] iv);
    }
}
