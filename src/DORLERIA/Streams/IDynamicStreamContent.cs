/*
 * Stream content that can be closed explicitly and also disposed.
 */
using System;

namespace DORLERIA.Streams
{
    public interface IDynamicStreamContent : IStreamContent, IDisposable
    {
        void Close();
    }
}
