namespace MIF.Exceptions
{
    using System;
    using System.Collections.Generic;

    public class MIResultException : Exception
    {
        public MIResultException(string message) : base(message)
        {
        }
    }

    public class MIFrameSerializationException : Exception
    {
        public MIFrameSerializationException(string message, Exception inner = null) : base(message, inner)
        {
        }
    }

    /// <summary>
    /// Carries every exception a remote side reports under one message.
    /// </summary>
    public class MIRemoteException : AggregateException
    {
        public MIRemoteException(string message, IEnumerable<Exception> inner) : base(message, inner)
        {
        }
    }
}
