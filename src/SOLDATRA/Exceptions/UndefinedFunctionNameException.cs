/*
 * Plain exception with no status whose message names the undefined function, quoted with the Quote
 * extension.
 */
using System;
using Common;
using SOLDATRA.PhysicalSchema;

namespace SOLDATRA.Exceptions
{
    public class UndefinedFunctionNameException : Exception
    {
        public UndefinedFunctionNameException(string fname)
            : base("E2138-07: function " + fname.Quote() + " is undefined.")
        {
        }
    }
}
