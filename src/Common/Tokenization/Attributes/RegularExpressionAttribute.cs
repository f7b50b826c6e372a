/*
 * Class-level attribute attaching an expression string and a priority to a type; both are fixed at
 * construction, and the priority defaults to 10.
 */
using System;

namespace Common.Tokenization.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public class RegularExpressionAttribute : Attribute
    {
        public string Expression
        {
            get;
            private set;
        }

        /// <summary>
        /// Higher value means sooner precedence.
        /// </summary>
        public int Priority
        {
            get;
            private set;
        }

        public RegularExpressionAttribute(string e, int priority = 10)
        {
            Expression = e;
            Priority = priority;
        }
    }
}
