using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Web;

using Communication.Interfaces;
using Communication.Server.DAV.Abstract;
using Communication.Server.DAV.Factory;
using IHttpAsyncHandler = Communication.Interfaces.IHttpAsyncHandler;

namespace Communication.Server.DAV
{
    /// <summary>
    /// Serves a DAV file system over HTTP: each request goes to the action registered for its
    /// method in the selector, else to the default DAV_* action. Paths given to AddCustomHandler
    /// go to their own handler instead.
    /// </summary>
    public class DAVHandler4330 : DAVObjectBase, IHttpAsyncHandler, IWebHandler
    {
        private readonly Dictionary<string, Func<HttpContextBase, Task>> _custom = new Dictionary<string, Func<HttpContextBase, Task>>(StringComparer.OrdinalIgnoreCase);

        public bool IsReusable => true;

        /// <summary>
        /// The path the handler is mapped under.
        /// </summary>
        public string Prefix { get; set; }

        /// <summary>
        /// The file system served: an <see cref="IDAVFileSystemBinding"/> or a factory of one.
        /// </summary>
        public object FileSystem { get; set; }

        /// <summary>
        /// The action selector; null means the defaults.
        /// </summary>
        public IDAVActionSelector Selector { get; set; }

        /// <summary>
        /// Sends requests for <paramref name="path"/> to <paramref name="handler"/>.
        /// </summary>
        public void AddCustomHandler(string path, Func<HttpContextBase, Task> handler)
        {
            lock (_custom) _custom[path] = handler ?? throw new ArgumentNullException(nameof(handler));
        }

        public IAsyncResult BeginProcessRequest(HttpContextBase context, AsyncCallback cb, object extraData)
        {
            var tcs = new TaskCompletionSource<int>(extraData);
            ProcessAsync(context).ContinueWith(t =>
            {
                if (t.IsFaulted) tcs.SetException(t.Exception.InnerExceptions);
                else if (t.IsCanceled) tcs.SetCanceled();
                else tcs.SetResult(0);
                cb?.Invoke(tcs.Task);
            });
            return tcs.Task;
        }

        public void EndProcessRequest(IAsyncResult result)
        {
            ((Task<int>)result).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Runs the custom handler of the path, or the DAV action of the method.
        /// </summary>
        protected virtual async Task ProcessAsync(HttpContextBase context)
        {
            Func<HttpContextBase, Task> custom;
            lock (_custom) _custom.TryGetValue(context.Request.Path, out custom);
            if (custom != null)
            {
                await custom(context);
                return;
            }

            var davc = new DAVContextFactory(context)
                .WithBinding(FileSystem)
                .WithSelector(Selector)
                .CreateContext();

            Trace(false, "M4330-10: DAV " + context.Request.HttpMethod + " [" + davc.Action + "] ...");

            if (davc.Action is IActionAsync async) await async.BeginExecute();
            else davc.Action.Execute();
        }
    }
}
