/*
 * A mutable pair of a path string and a handler Type, both unset after the default constructor.
 */
using System;

namespace Communication.Interfaces
{
    public class HttpHandlerMapping
    {
        public string Path { get; set; }

        public Type HandlerType { get; set; }

        public HttpHandlerMapping()
        {
        }
    }
}
