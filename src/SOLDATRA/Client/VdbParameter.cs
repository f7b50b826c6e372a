/*
 * Holds named input parameters for a command and turns them into load instructions for a procedure
 * call. A VdbParameter can join one collection; after that its name is fixed, and each change to
 * its value notifies that collection. VdbParameterApplicator walks the procedure's declared
 * parameters in order, matches arguments by name with leading @ signs stripped as needed, and
 * yields one instruction per parameter.
 */
using SOLDATRA.LogicalSchema;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using SOLDATRA.Exceptions;
using SOLDATRA.PhysicalSchema;
using SOLDATRA.Op;
using SOLDATRA.Interop;
using SOLDATRA.Interfaces;
using SOLDATRA.Diagnostics;
using Common;

namespace SOLDATRA.Client
{
    internal class VdbParameter : IDbDataParameter
    {
        #region IDbDataParameter

        private VdbParameterCollection _parent = null;
        private string _name = null;
        private object _value = null;

        public byte Precision { get; set; }

        public byte Scale { get; set; }

        public int Size { get; set; }

        public DbType DbType { get; set; }

        /// <summary>
        /// Only input parameters exist: the getter always reports Input, and any assignment throws.
        /// </summary>
        public ParameterDirection Direction { get => ParameterDirection.Input; set => throw new NotImplementedException(); }

        public bool IsNullable => true;

        public string ParameterName { get => _name; set => SetParameterName(value); }

        public string SourceColumn { get; set; }

        public DataRowVersion SourceVersion { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }

        public object Value { get => _value; set => SetValue(value); }

        #endregion IDbDataParameter

        public VdbParameter()
        {
        }

        public VdbParameter(string name)
        {
            ParameterName = name;
        }

        internal void SetParent(VdbParameterCollection parent)
        {
            // A parameter belongs to at most one collection; a second SetParent throws, even for
            // the same collection.
            if (_parent != null)
            {
                throw new VdbParameterException(DB_STATUS.E_PARAMETER_ALREADY, "E4405-10: parameter is already in a collection.");
            }
            _parent = parent;
        }

        private void SetParameterName(string value)
        {
            // A parameter's name can change only before it joins a collection.
            if (_parent == null)
            {
                _name = value;
            }
            else
            {
                throw new VdbParameterException(DB_STATUS.E_PARAMETER_ALREADY, "cannot change the name of a parameter that is already in a collection.");
            }
        }

        private void SetValue(object value)
        {
            _value = value;
            // A parameter not yet in a collection just stores the value.
            if (_parent != null)
            {
                _parent.NotifyParameterValueChanged(this);
            }
        }
    }

    internal static class VdbParameterApplicator
    {
        /// <summary>
        /// This runs lazily as an iterator: the null check, the lookups and the missing-parameter
        /// exception happen only as the caller enumerates.
        /// </summary>
        public static IEnumerable<Instruction> Apply(IDataEngineCodelet procedure, VdbParameterCollection arguments)
        {
            // The currently supported cusotom binding is parameter names.

            RuntimeChecking.Check(procedure.Parameters != null, null);

            foreach (IParameter parameter in procedure.Parameters)
            {
                string name = parameter.Name;
                var argument = TryLookup(arguments, name);
                Instruction ins;
                if (argument != null)
                {
                    ins = InstructionFactory.CreateParameterLoadInstruction(argument.Value);
                }
                else if (parameter.DefaultValue != null)
                {
                    // A missing argument whose parameter has a default yields a LoadNull
                    // instruction.
                    ins = new Op.Load.LoadNull();
                }
                else 
                {
                    // A missing argument with no default stops enumeration with
                    // ParameterRequiredException.
                    throw new ParameterRequiredException("E4222-05: procedure requires parameter " + name.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + ".", null);
                }
                yield return ins;
            }
        }

        private static VdbParameter TryLookup(VdbParameterCollection arguments, string name)
        {
            bool again;
            VdbParameter rc = null;
            IDataParameter p;
            // Each miss strips one leading @ and retries, so for "@@id" the lookups are "@@id",
            // "@id", then "id". Only prefixes are removed, so a procedure parameter named "id"
            // does not find an argument named "@id".
            do
            {
                if (arguments.Contains(name)) 
                {
                    p = arguments.GetParameterByName(name) as IDataParameter;
                }
                else
                {
                    p = null;
                }
                // A match that is not a VdbParameter counts as a miss and also leads to the @
                // retry.
                if (p is VdbParameter vp)
                {
                    rc = vp;
                    again = false;
                }
                else if (name.StartsWith("@"))
                {
                    name = name.Substring(1);
                    again = true;
                }
                else
                {
                    again = false;
                }
            }
            while (rc == null && again);
            return rc;
        }
               
    }

}
