namespace Communication.Server.HTTP.Wrappers
{
    using System;
    using Communication.Interfaces;

    /// <summary>
    /// Base of the wrappers around an <see cref="IWebHandler"/>: the prefix and the services are
    /// the handler's.
    /// </summary>
    abstract class WebHandlerWrapper : HttpHandlerWrapper
    {
        protected IWebHandler WebHandler { get; }

        protected WebHandlerWrapper(IWebHandler handler)
        {
            WebHandler = handler ?? throw new ArgumentNullException(nameof(handler));
        }

        public override string Prefix => WebHandler.Prefix;

        public override object GetService(Type stype)
        {
            return stype.IsInstanceOfType(WebHandler) ? WebHandler : null;
        }

        public override string ToString() => GetType().Name + "(" + WebHandler.GetType().Name + ")";
    }
}
