using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Common.ParserFramework
{
    /// <summary>
    /// The stack of a shift-reduce parser. Items are shifted onto the right end; before each shift
    /// the rules of the current rule collection are applied, with the item to come as lookahead,
    /// until none applies. Indexes from 0 count from the left (the bottom), negative indexes from
    /// the right: -1 is the top.
    /// </summary>
    public class ReductionStack : IEnumerable<object>
    {
        private readonly List<object> _items = new List<object>();
        private readonly Stack<ReductionRuleCollection> _rules = new Stack<ReductionRuleCollection>();
        private bool _endreduce;
        private bool _consumed;

        /// <summary>
        /// Gets the number of items on the stack.
        /// </summary>
        public int Count => _items.Count;

        /// <summary>
        /// Gets the rule collection in force: the one pushed last.
        /// </summary>
        public ReductionRuleCollection Top => _rules.Peek();

        /// <summary>
        /// Gets the number of rule collections pushed, the first one included.
        /// </summary>
        public int RuleDepth => _rules.Count;

        public ReductionStack(ReductionRuleCollection rules)
        {
            _rules.Push(rules ?? throw new ArgumentNullException(nameof(rules)));
        }

        public void PushRules(ReductionRuleCollection rules)
        {
            _rules.Push(rules ?? throw new ArgumentNullException(nameof(rules)));
        }

        /// <summary>
        /// Returns to the rule collection in force before the last PushRules; the first collection
        /// stays.
        /// </summary>
        public void PopRules()
        {
            if (_rules.Count < 2)
            {
                throw new InvalidOperationException("E2252-11: reduction stack has no rules to pop.");
            }
            _rules.Pop();
        }

        public virtual void Push(object item)
        {
            _items.Add(item);
        }

        /// <summary>
        /// Removes count items from the right end.
        /// </summary>
        public void PopRight(int count)
        {
            if (count < 0 || count > _items.Count)
            {
                throw new ArgumentOutOfRangeException(nameof(count), "E2252-12: reduction stack holds " + _items.Count + " items, cannot pop " + count + ".");
            }
            _items.RemoveRange(_items.Count - count, count);
        }

        /// <summary>
        /// Replaces the count items at the right end by one item.
        /// </summary>
        public void Replace(int count, object item)
        {
            PopRight(count);
            Push(item);
        }

        /// <summary>
        /// Removes all items and returns them, bottom first.
        /// </summary>
        public object[] Clear()
        {
            var items = _items.ToArray();
            _items.Clear();
            return items;
        }

        private int ToOffset(int index) => index < 0 ? _items.Count + index : index;

        public object this[int index]
        {
            get
            {
                var offset = ToOffset(index);
                if (offset < 0 || offset >= _items.Count)
                {
                    throw new IndexOutOfRangeException("E2252-13: reduction stack index " + index + " is outside of " + _items.Count + " items.");
                }
                return _items[offset];
            }
        }

        /// <summary>
        /// Gets the item at the index as a T; an item of another type throws.
        /// </summary>
        public T Get<T>(int index)
        {
            var item = this[index];
            if (item is T result)
            {
                return result;
            }
            throw new InvalidCastException("E2252-14: reduction stack item " + index + " is " + (item?.GetType().Name ?? "null") + ", not " + typeof(T).Name + ".");
        }

        /// <summary>
        /// True when an item stands at the index and is a T; false, with value default, otherwise
        /// (an index outside the stack included).
        /// </summary>
        public bool TryGet<T>(int index, out T value)
        {
            var offset = ToOffset(index);
            if (offset >= 0 && offset < _items.Count && _items[offset] is T result)
            {
                value = result;
                return true;
            }
            value = default(T);
            return false;
        }

        public bool Match<T>(int index) => TryGet(index, out T _);

        /// <summary>
        /// True when the right end holds as many items as the pattern has predicates, each
        /// accepted by its predicate in order.
        /// </summary>
        public bool MatchRight(params Predicate[] pattern)
        {
            int offset = _items.Count - pattern.Length;
            if (offset < 0)
            {
                return false;
            }
            for (int i = 0; i < pattern.Length; ++i)
            {
                if (!pattern[i](_items[offset + i]))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The items from start up to end (excluded), bottom first. Negative values count from the
        /// right end, and an end of 0 or less is relative to the right end: GetRange(-2, 0) gives
        /// the two top items.
        /// </summary>
        public IEnumerable<object> GetRange(int start, int end)
        {
            int from = ToOffset(start);
            int to = end <= 0 ? _items.Count + end : end;
            from = Math.Max(0, from);
            to = Math.Min(_items.Count, to);
            return from < to ? _items.GetRange(from, to - from) : new List<object>();
        }

        /// <summary>
        /// Called by a rule to stop the current reduction; consumed tells whether the rule took
        /// the lookahead into the stack, so it is not shifted.
        /// </summary>
        public void EndReduce(bool consumed)
        {
            _endreduce = true;
            _consumed = _consumed || consumed;
        }

        /// <summary>
        /// Applies the rules in force to the stack and the lookahead until none applies or a rule
        /// ends the reduction. Returns true when a rule consumed the lookahead.
        /// </summary>
        public bool Reduce(object lookahead)
        {
            _endreduce = false;
            _consumed = false;
            bool applied;
            do
            {
                applied = false;
                var rules = Top;
                foreach (var rule in rules.Select(this, lookahead))
                {
                    // A rule that changed the rules in force starts the round again, even when it
                    // reports no reduction.
                    if (rule.Apply(this, lookahead) || rules != Top)
                    {
                        applied = true;
                        break;
                    }
                    if (_endreduce)
                    {
                        break;
                    }
                }
            }
            while (applied && !_endreduce);
            return _consumed;
        }

        /// <summary>
        /// Reduces with the item as lookahead, then pushes it unless a rule consumed it.
        /// </summary>
        public void Shift(object item)
        {
            if (!Reduce(item))
            {
                Push(item);
            }
        }

        public IEnumerator<object> GetEnumerator() => _items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public override string ToString() => GetType().Name + "(" + _items.Count + ")";
    }
}
