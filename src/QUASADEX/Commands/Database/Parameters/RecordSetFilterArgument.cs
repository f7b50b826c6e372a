/*
 * Collects property/condition filter arguments through chainable calls. Each call appends one
 * entry to Filters and returns the same instance.
 */
using System.Collections.Generic;

namespace QUASADEX.Commands.Database.Parameters
{
    public class RecordSetFilterArgument
    {
        public string Property;
        public string Condition;
        public bool IsHidden;

        public RecordSetFilterArgument()
        {
        }

        public RecordSetFilterArgument(string property, string condition)
        {
            Property = property;
            Condition = condition;
        }
    }

    public class RecordSetFilteringParameters
    {
        /// <summary>
        /// Created up front so the With methods can add to it without a null check.
        /// </summary>
        public List<RecordSetFilterArgument> Filters = new List<RecordSetFilterArgument>();

        public RecordSetFilteringParameters WithFilter(string property, string condition, bool hidden = false)
        {
            return WithFilter(new RecordSetFilterArgument
            {
                Property = property,
                Condition = condition,
                IsHidden = hidden
            });
        }

        /// <summary>
        /// Same as WithFilter with hidden set to true.
        /// </summary>
        public RecordSetFilteringParameters WithHiddenFilter(string property, string condition)
        {
            return WithFilter(new RecordSetFilterArgument
            {
                Property = property,
                Condition = condition,
                IsHidden = true
            });
        }

        /// <summary>
        /// Duplicates are appended again, not merged. For example, WithFilter("Name",
        /// a).WithHiddenFilter("Id", b) on a fresh instance leaves two entries, the second with
        /// IsHidden true.
        /// </summary>
        private RecordSetFilteringParameters WithFilter(RecordSetFilterArgument argument)
        {
            Filters.Add(argument);
            return this;
        }
    }
}
