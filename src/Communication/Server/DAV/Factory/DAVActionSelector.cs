/*
 * Maps HTTP methods to action types and creates the action for a request. Registrations on an
 * instance are looked up before a static default map, which is built once from DAVActionTypeSet. A
 * method found in neither map throws DAVException with status 403.
 */
namespace Communication.Server.DAV.Factory
{
    using System;
    using System.Collections.Generic;
    using Common;
    using Communication.Interfaces;
    using System.Web;

    public class DAVActionSelector : IDAVActionSelector
    {
        private static readonly Dictionary<string, Type> _defaultactionmap;

        private readonly Dictionary<string, Type> _actionmap;

        /// <summary>
        /// Only types whose names carry the "DAV_" prefix enter the map, keyed by the rest of the
        /// name in upper case, so a type DAV_Propfind is keyed "PROPFIND". Other types are logged
        /// and skipped. Two names that are equal after upper-casing make Add throw, which fails
        /// type initialization.
        /// </summary>
        static DAVActionSelector()
        {
            _defaultactionmap = new Dictionary<string, Type>();

            var typeset = new DAVActionTypeSet();
            foreach (var type in typeset.GetTypes())
            {
                if (type.Name.StartsWith("DAV_"))
                {
                    _defaultactionmap.Add(type.Name.Substring(4).ToUpper(), type);
                }
                else
                {
                    Log.Warning("[{0}] bad typename [{1}], expected 'DAV_' prefix.", typeof(DAVActionSelector).Name, type.Name);
                }
            }
        }

        public DAVActionSelector()
        {
            _actionmap = new Dictionary<string, Type>();
        }

        /// <summary>
        /// A later registration for the same method replaces the earlier one, and a registration
        /// takes precedence over the default.
        /// </summary>
        public void RegisterAction<T>(string method)
        {
            method = method.ToUpper();
            _actionmap[method] = typeof(T);
        }

        public IDAVAction SelectAction(DAVContext davc)
        {
            var method = davc.Context.Request.HttpMethod.ToUpper();

            DAVAction action;

            var type = SelectActionType(method, davc);
            if (type != null)
            {
                action = CreateAction(type, davc);
            }
            else
            {
                throw new DAVException(403, "E4340-02: method " + method.Quote() + " was not supported.");
            }

            return action;
        }

        /// <summary>
        /// Lists only the default map, not methods registered on an instance.
        /// </summary>
        public static IEnumerable<string> GetSupportedActions()
        {
            return _defaultactionmap.Keys;
        }

        protected virtual Type SelectActionType(string method, DAVContext davc)
        {
            if (!_actionmap.TryGetValue(method, out Type type))
            {
                _defaultactionmap.TryGetValue(method, out type);
            }

            return type;
        }

        private DAVAction CreateAction(Type type, DAVContext davc)
        {
            // The type needs a public constructor that takes the context and must derive from
            // DAVAction; otherwise creation or the cast throws.
            return (DAVAction)Activator.CreateInstance(type, davc);
        }
    }
}
