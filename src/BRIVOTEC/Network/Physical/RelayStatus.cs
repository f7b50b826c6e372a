namespace BRIVOTEC.Network.Physical
{
    /// <summary>
    /// Status codes of a relayed operation's result; zero is success.
    /// </summary>
    public static class RelayStatus
    {
        public const int Success = 0;
        public const int Failed = 1;
        public const int Internal = 2;
    }
}
