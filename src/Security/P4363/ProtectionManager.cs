/*
 * Maps protection method names to protection services through one lazily created instance, with
 * "password" registered at construction to a PasswordProtectionService.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;

using Common;
using Common.Stateful;

namespace Security.P4363
{
    public
    class ProtectionManager : StatefulObject
    {
        static readonly Lazy<ProtectionManager> _instance = new Lazy<ProtectionManager>(() => new ProtectionManager());

        public static new
        ProtectionManager Instance => _instance.Value;

        ProtectionManager()
        {
            _servicemap = new Dictionary<string, IDatabaseProtectionService>();
            _servicemap.Add("password", new PasswordProtectionService());
        }

        public
        void RegisterService(string methodname, IDatabaseProtectionService service)
        {
            // Overwrites any existing service for the name, including "password"; names are
            // case-sensitive.
            _servicemap[methodname] = service;
        }

        public
        IDatabaseProtectionService GetService(string methodname)
        {
            // Unknown names throw NotSupportedException rather than returning null.
            if (_servicemap.TryGetValue(methodname, out var result))
            {
                return result;
            }
            else
                throw new NotSupportedException("E4247-04: protection method " + methodname.Quote() + " was not supported by any service.");
        }

        readonly
        Dictionary<string, IDatabaseProtectionService> _servicemap;
    }
}
