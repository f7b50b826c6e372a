/*
 * Client error fixed to E_TYPE_INCOMPATIBLE, built either from a message or from the expected and
 * found types.
 */
using System;
using SOLDATRA.PhysicalSchema;

namespace SOLDATRA.Exceptions
{
    [Serializable]
    public class IncompatibleDataTypeException : ClientException
    {
        public IncompatibleDataTypeException(string message)
            : base(DB_STATUS.E_TYPE_INCOMPATIBLE, message)
        {
        }

        /// <summary>
        /// Uses Type.Name, so expecting Int32 and finding String reads "expected [Int32] value is
        /// [String]".
        /// </summary>
        public IncompatibleDataTypeException(Type expected, Type found)
            : base(DB_STATUS.E_TYPE_INCOMPATIBLE, "incompatible data type, expected [" + expected.Name + "] value is ["
                  + found.Name + "].")
        {
        }
    }
}
