/*
 * Builds a DAVContext for one HTTP request. The With methods only store their arguments and return
 * the factory for chaining. The binding, selector, If-header condition and path are each resolved
 * by a Lazy on first read, which happens inside CreateContext, so arguments set after that first
 * call have no effect. Failures in those resolvers surface from CreateContext, and because Lazy
 * caches an exception thrown by its factory, a retry throws the same exception again.
 */
namespace Communication.Server.DAV.Factory
{
    using Communication.Interfaces;
    using Communication.Server.DAV.Abstract;
    using System;
    using System.IO;
    using System.Linq;
    using System.Web;

    using Common;
    using Communication.Server.DAV;

    public class DAVContextFactory : DAVObjectBase
    {
        private string _pathargument;
        private object _bindingargument;

        private readonly Lazy<IDAVFileSystemBinding> _binding;

        private readonly Lazy<IDAVActionSelector> _selector;

        private readonly Lazy<DAVCondition> _condition;

        private IWebBrowserSession _sessionargument;

        private IDAVActionSelector _customselector;

        private readonly Lazy<string[]> _path;

        protected HttpContextBase Context { get; }

        protected string BaseURI { get; private set; }

        protected IDAVFileSystemBinding Binding => _binding.Value;

        protected DAVCondition Condition => _condition.Value;

        protected string[] Path => _path.Value;

        protected string Prefix { get; private set; }

        private IDAVActionSelector Selector => _selector.Value;

        public DAVContextFactory(HttpContextBase context)
        {
            // A null context throws here rather than later inside a resolver.
            Context = context ?? throw new ArgumentNullException("context");

            _binding = new Lazy<IDAVFileSystemBinding>(ValidateBinding);
            _selector = new Lazy<IDAVActionSelector>(ValidateSelector);
            _condition = new Lazy<DAVCondition>(ValidateCondition);
            _path = new Lazy<string[]>(ValidatePath);
        }

        public DAVContextFactory WithBinding(object argument)
        {
            _bindingargument = argument;
            return this;
        }

        public DAVContextFactory WithBaseURI(string argument)
        {
            BaseURI = argument;
            return this;
        }

        public DAVContextFactory WithPath(string argument)
        {
            _pathargument = argument;
            return this;
        }

        public DAVContextFactory WithSession(IWebBrowserSession argument)
        {
            _sessionargument = argument;
            return this;
        }

        public DAVContextFactory WithSelector(IDAVActionSelector selector)
        {
            _customselector = selector;
            return this;
        }

        /// <summary>
        /// Unwraps factories until a binding appears, so a factory whose Create returns another
        /// factory goes round the loop again. A null argument, a null result from Create, or any
        /// other type throws ArgumentException, with a separate message for null.
        /// </summary>
        private IDAVFileSystemBinding ValidateBinding()
        {
            var binding = _bindingargument;

            while (true)
            {
                if (binding is IDAVFileSystemBinding nextbinding)
                {
                    return nextbinding;
                }

                if (binding is IDAVFileSystemBindingFactory factory)
                {
                    binding = factory.Create();
                }
                else if (binding == null)
                {
                    throw new ArgumentException("E4320-13: DAV binding is required.");
                }
                else
                {
                    throw new ArgumentException("E4320-14: DAV cannot use [" + binding.ToString() + "].");
                }
            }
        }

        
        /// <summary>
        /// Falls back to the request path when no path was given. A whitespace-only path becomes
        /// empty. The text is brought to Unicode normalization form C, so a letter followed by a
        /// combining accent becomes one composed character before PathBuilder.Parse reads it.
        /// </summary>
        private string[] ValidatePath()
        {
            string[] items;
            string path = _pathargument ?? Context.Request.Path;

            if (string.IsNullOrWhiteSpace(path))
            {
                path = string.Empty;
            }

            if (path != null && path.IsNormalized() == false)
            {
                path = path.Normalize();
            }

            items = PathBuilder.Parse(path).ToArray();

            return items;
        }

        /// <summary>
        /// Without an If header the condition is an empty DAVCondition, never null; when the header
        /// is present, its whole value goes to DAVConditionParser.
        /// </summary>
        private DAVCondition ValidateCondition()
        {
            DAVCondition condition;

            var value = Context.Request.Headers["If"];
            if (value != null)
            {
                condition = new DAVConditionParser().Parse(value);
            }
            else
            {
                condition = new DAVCondition();
            }

            return condition;
        }

        private IDAVActionSelector ValidateSelector()
        {
            return _customselector ?? new DAVActionSelector();
        }

        public DAVContext CreateContext()
        {
            DAVContext davc;

            var baseuri = UriConverter.ConstructHostUri(Context.Request.Url, PathBuilder.Parse(Prefix));

            davc = new DAVContext();
            davc.Context = Context;
            // The same binding object serves as both Binding and FileSystem.
            davc.Binding = Binding;
            davc.FileSystem = Binding;
            davc.BaseURI = new Uri(baseuri);
            davc.Session = _sessionargument;
            davc.Precondition = Condition;
            davc.Path = Path;
            // Action selection comes last because the selector passes davc to the action's
            // constructor, so every field must already be filled in before it is handed on.
            davc.Action = Selector.SelectAction(davc);

            return davc;
        }
    }
}
