/*
 * Base for DAV actions run asynchronously: subclasses implement BeginExecute, and the sealed
 * synchronous Execute always throws, so callers must go through IActionAsync.
 */
using System;
using System.Threading.Tasks;

namespace Communication.Server.DAV.Abstract
{
    public abstract class DAVActionAsync : DAVAction, IActionAsync
    {
        protected DAVActionAsync(DAVContext davc) : base(davc) {}

        public abstract Task<int> BeginExecute();

        public sealed override void Execute()
        {
            throw new NotSupportedException("E4343-03: use [IActionAsync].");
        }
    }
}
