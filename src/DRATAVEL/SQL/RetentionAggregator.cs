/*
 * Decides which retention changes to send by comparing requested policies with those already in
 * place. ValidateParameters normalizes the requests into new objects, fills in the default action
 * and supplies a per-user default policy when nothing was asked for. Aggregate then keeps an
 * Unretain only for a policy that exists and a Retain only for one that does not, and drops every
 * other request.
 */
using System.Collections.Generic;
using System.Linq;
using DRATAVEL.Converters;
using DRATAVEL.Data;
using DRATAVEL.Security;

namespace DRATAVEL.SQL
{
    /* =============================================================== */
    public class RetentionAggregator
    /* =============================================================== */
    {
        /* 0. Aggregation
        -------------------------------------------------------------- */
        // aggregate
        public static IEnumerable<RetentionParameters> Aggregate (IEnumerable<RetentionStatus> existing, IEnumerable<RetentionParameters> requested, IAuthorizationTicket ticket, RetentionAction defaultaction)
        {
            // Keyed on PolicyName; two existing entries with the same name make ToDictionary throw
            // ArgumentException.
            Dictionary<string, RetentionStatus> map = existing.ToDictionary (e => e.PolicyName);
            List<RetentionParameters> result = new List<RetentionParameters> ();

            // default
            requested = ValidateParameters (requested, ticket, defaultaction);

            // action
            foreach (RetentionParameters parameters in requested)
            {
                // A Default code falls back to the caller's default action.
                RetentionAction action = (parameters.ActionCode == RetentionAction.Default) ? defaultaction : parameters.ActionCode;

                // Example: if "alice:g1" exists, an Unretain of "alice:g1" is kept but a Retain of
                // it is dropped; for a missing "alice:g2", a Retain is kept and an Unretain is
                // dropped.
                if (map.TryGetValue (parameters.PolicyName, out RetentionStatus status))
                {
                    if (action == RetentionAction.Unretain)
                    {
                        // These objects are the new copies made by ValidateParameters, so the
                        // caller's request objects are never changed.
                        parameters.ActionCode = action;
                        result.Add (parameters);
                    }
                }
                else
                {
                    if (action == RetentionAction.Retain)
                    {
                        parameters.ActionCode = action;
                        result.Add (parameters);
                    }
                }
            }

            return result;
        }

        // validate input
        public static IEnumerable<RetentionParameters> ValidateParameters (IEnumerable<RetentionParameters> requested, IAuthorizationTicket ticket, RetentionAction action = RetentionAction.Retain)
        {
            // A null or empty request list stands for the user's default policy.
            if (requested == null || requested.Count () == 0)
            {
                // For user "alice" this yields the policy "alice:$default" with the given action.
                yield return new RetentionParameters { PolicyName = ticket.UserName + ":$default", ActionCode = action };
            }
            else
            {
                foreach (RetentionParameters p in requested)
                {
                    // This is an iterator, so it runs only when the result is enumerated. Each
                    // name is split into owner and group in the ticket user's context and rebuilt
                    // as "owner:group".
                    PolicyNameConverter.ExtractPolicyName (ticket.UserName, p.PolicyName, out string owner, out string group);
                    yield return new RetentionParameters { PolicyName = owner + ":" + group, ActionCode = (p.ActionCode == RetentionAction.Default) ? action : p.ActionCode };
                    owner = null;
                    group = null;
                }
            }
        }
    }
}
