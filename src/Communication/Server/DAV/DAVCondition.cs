using System;
using System.Collections.Generic;
using System.Linq;

using Communication.Server.DAV.Conditions;
using Communication.Server.DAV.Conditions.Elements;

namespace Communication.Server.DAV
{
    /// <summary>
    /// The conditions of a request's If header (RFC 4918 10.4): it holds when any of its lists
    /// holds, and a list holds when all its conditions do. No If header: no lists, always holds.
    /// </summary>
    public class DAVCondition
    {
        private readonly List<TopLevelList> _lists;

        public IEnumerable<TopLevelList> Lists => _lists;

        public bool IsEmpty => !_lists.Any();

        public DAVCondition()
        {
            _lists = new List<TopLevelList>();
        }

        public DAVCondition(IEnumerable<TopLevelList> lists)
        {
            _lists = lists.ToList();
        }

        /// <summary>
        /// Evaluates the lists that apply to a resource. A tagged list applies only where
        /// <paramref name="istagged"/> says its resource is the one tested; if no list applies,
        /// the condition holds.
        /// </summary>
        /// <param name="etag">The resource's entity tag (null if none).</param>
        /// <param name="isstatetoken">Whether a state token is one the resource holds.</param>
        /// <param name="istagged">Whether a tagged list's resource is the one tested.</param>
        public bool Evaluate(string etag, Func<string, bool> isstatetoken, Func<StateToken, bool> istagged)
        {
            var applying = _lists.Where(l => !(l is TaggedList tagged) || istagged(tagged.Resource)).ToList();
            if (!applying.Any()) return true;

            // Each top-level list holds several parenthesized lists: any one of them may hold.
            return applying.SelectMany(l => l.Elements.OfType<SimpleConditionList>())
                .Any(list => list.Elements.All(e => Holds(e, etag, isstatetoken)));
        }

        /// <summary>
        /// The state tokens the lists name (not those under Not).
        /// </summary>
        public IEnumerable<string> GetStateTokens()
        {
            return _lists.SelectMany(l => l.Elements.OfType<SimpleConditionList>())
                .SelectMany(list => list.Elements.OfType<StateToken>())
                .Select(t => t.Value.Key);
        }

        private static bool Holds(ConditionElement e, string etag, Func<string, bool> isstatetoken)
        {
            switch (e)
            {
                case Invert invert:
                    return !Holds(invert.Element, etag, isstatetoken);
                case EntityTag tag:
                    return etag != null && Unquote(tag.Value) == Unquote(etag);
                case StateToken token:
                    return isstatetoken(token.Value.Key);
                default:
                    return false;
            }
        }

        private static string Unquote(string etag)
        {
            etag = etag.Trim();
            if (etag.StartsWith("W/")) etag = etag.Substring(2);
            return etag.Trim('"');
        }

        public override string ToString() => GetType().Name + "(" + string.Join(" ", _lists.Select(l => l.ToString())) + ")";
    }
}
