using System;

namespace Common.Logging
{
    /// <summary>
    /// What tells one message from every other: its random Key, the hashed Origin of the process
    /// that wrote it, and the Sequence a collector gives it.
    /// </summary>
    public interface ILogMessageIdentification
    {
        String Key { get; }

        String Origin { get; }

        Int64 Sequence { get; set; }
    }
}
