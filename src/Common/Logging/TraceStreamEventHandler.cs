namespace Common.Logging
{
    /// <summary>
    /// Raised by a <see cref="TraceStream"/> each time it seals a capture.
    /// </summary>
    public delegate void TraceStreamEventHandler(object sender, TraceStreamEventArgs e);
}
