using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Common.Implementation
{
	/// <summary>
	/// Utility class supporting factory interfaces.
	/// </summary>
	internal class ObjectFactoryInterface
	{
		/// <summary>
		/// Initialization state.
		/// </summary>
		private enum State
		{
			/// <summary>
			/// Nothing done yet.
			/// </summary>
			initial,

			/// <summary>
			/// Elected by priority mechanism.
			/// </summary>
			elected,

			/// <summary>
			/// Ambigous; cannot determine implemetnation.
			/// </summary>
			ambigous,
		}

		/// <summary>
		/// Candidates are collected only while the state is initial; after an election or an
		/// ambiguity the set is frozen.
		/// </summary>
		private readonly HashSet<Type> _implementations;
		private State _state;

		/// <summary>
		/// True if an elected implementation is present.
		/// </summary>
		public bool IsElected => _state == State.elected;

		/// <summary>
		/// Interface type.
		/// </summary>
		public Type Interface { get; private set; }

		/// <summary>
		/// Type of elected non-abstract implementation class.
		/// </summary>
		public Type ElectedImplementation { get; private set; }

		/// <summary>
		/// If true, TRACE messages are generated at several
		/// stages when evaluating candidate factory interface
		/// implementations.
		/// </summary>
		public bool Verbose = ClassTrace.IsTraceEnabled(typeof(ObjectFactory));

		/// <summary>
		/// Initialize factory object.
		/// </summary>
		/// <param name="iftype"></param>
		public ObjectFactoryInterface(Type iftype)
		{
			this._implementations = new HashSet<Type>();
			this._state = State.initial;
			this.Interface = iftype;
		}

		/// <summary>
		/// Let a non-abstract class attempt to implement this interface
		/// </summary>
		/// <param name="classtype">Type of some implementation</param>
		/// <returns>True if implementation was accepted</returns>
		public bool Add(Type classtype)
		{
			// Duplicate types are rejected by the set, so returning false means either a duplicate
			// or a closed election.
			if (_state == State.initial) return _implementations.Add(classtype);
			return false;
		}

		/// <summary>
		/// Elect implementation class object.
		/// </summary>
		public void Elect()
		{
			Type elected = null;
			// An election runs at most once; with no candidates the state stays initial, so later
			// Add and Elect calls can still succeed.
			if (_state == State.initial)
			{
				if (!_implementations.Any())
				{
					if (Verbose) ObjectFactory.Warning("W2060-03: no implementation for interface [{0}].", this.Interface.FullName);
				}
				else if (1 < _implementations.Count)
				{
					elected = ElectImplementation();
					if (null == elected)
					{
						ObjectFactory.Warning
						(
							"W2059-15: ambigous factory interface [{0}], could be one of:\n{1}.",
								this.Interface.FullName,
								_implementations
								.Select(e => "- " + e.FullName.SQLIDQuote() + " in " + e.Assembly.GetName().Name.SQLIDQuote())
								.ToSeparatorList("\n")
						);
						SetState(State.ambigous);
					}
				}
				else
				{
					// A single candidate wins regardless of its priority attribute.
					elected = _implementations.First();
				}
				if (null != elected)
				{
					this.ElectedImplementation = elected;
					// Registration with the global factory happens only when a winner exists; an
					// ambiguous interface is left unregistered.
					ObjectFactory.Register(Interface, elected);
					SetState(State.elected);
				}
			}
		}

		/// <summary>
		/// Elect an implmentation from a collection of candidate implementations.
		/// </summary>
		/// <returns></returns>
		private Type ElectImplementation()
		{
			Type elected = null;
			// The lowest priority value wins; a type without the attribute counts as priority 0.
			int v = int.MaxValue;
			foreach (Type t in _implementations)
			{
				var attr = t.GetCustomAttribute<ObjectFactoryAttribute>(false);
				int p = (attr == null ? 0 : attr.Priority);
				if (p < v)
				{
					v = p;
					elected = t;
				}
				else if (p == v)
				{
					// A tie clears the winner but keeps v, so a tie at the minimum makes the
					// result null unless a strictly lower priority appears later in the set.
					elected = null;
				}
			}
			return elected;
		}

		/// <summary>
		/// Set new state of factory interface.
		/// </summary>
		/// <param name="state"></param>
		private void SetState(State state)
		{
			if (!_state.Equals(state)) _state = state;
		}
	}
}
