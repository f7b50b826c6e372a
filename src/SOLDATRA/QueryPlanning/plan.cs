/*
 * Plans form a chain through PreviousStep, with each wrapper pointing at the plan it wraps.
 * Step<T> walks from this plan down that chain and returns the first plan of type T, or null if
 * none matches. AllocateVariables recurses down the same chain.
 */
using SOLDATRA.Language;
using SOLDATRA.Language.Statements;

namespace SOLDATRA.QueryPlanning {
    internal abstract class Plan : Bucket {
        public abstract Plan PreviousStep { get; }
        public abstract string ToDebugString();

        public T Step<T>() where T : Plan {
            T result = default(T);
            Plan plan = this;

            do {
                if (plan is T retval) {
                    result = retval;
                    break;
                }

                plan = plan.PreviousStep;
            }while (plan != null);

            return result;
        }

        public override void AllocateVariables(StatementContext context) {
            base.AllocateVariables(context);
            PreviousStep?.AllocateVariables( context );
        }
    }
}
