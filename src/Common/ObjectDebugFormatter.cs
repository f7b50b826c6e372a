/*
 * Renders an object graph as indented, column-aligned text for debugging, walking it with an
 * explicit stack instead of recursion. ToDebugString seeds the stack with a list or object entry
 * for the argument, and each loop pass peeks at the top entry. An ObjectEntry yields its next
 * public member and writes its name and type columns. A ValueEntry finishes that line with the
 * value's text and may push a nested object or list, and a ListEntry yields its next element the
 * same way. Indentation is twice the stack depth, and a null argument produces an empty string.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Reflection;
using System.Collections;
using System.Linq;


namespace Common
{
	public static class ObjectDebugFormatter
	{
		/// <summary>
		/// Width in characters of both the name column and the type column; every line pads to it
		/// so that values line up.
		/// </summary>
		private const int ENTRY_WIDTH = 40;

		public static string ToDebugString ( this object argument )
		{
			StringBuilder result = new StringBuilder();
			Stack<StackEntry> stack = new Stack<StackEntry>();

			if ( argument != null )
			{
				// The root line uses "." as its name; the root's members or elements follow on
				// later lines.
				result.AppendFormat("{0,-" + ENTRY_WIDTH.ToString() + "} {1,-" + ENTRY_WIDTH.ToString() + "}", ".", argument.GetType().Name);
				result.AppendLine();

				// Any IEnumerable root, including a string, is walked element by element rather
				// than member by member.
				var enumerable = argument as IEnumerable;
				if( enumerable != null )
				{
					stack.Push(new ListEntry(enumerable));
				}
				else
				{
					stack.Push(new ObjectEntry(argument));
				}
			}

			// An entry stays on the stack while its enumerator still has items, which is why the
			// top is peeked and popped only once it is exhausted.
			while( 0 < stack.Count )
			{
				var entry = stack.Peek();

				if ( entry is ObjectEntry )
				{
					var objectEntry = entry as ObjectEntry;

					if ( objectEntry.Enumerator.MoveNext() )
					{
						var member = objectEntry.Enumerator.Current;

						// the following filtering is necessary to prevent infinite recursion in referential
						// loops. as an additional benefit, drilling down into complex framework objects, such
						// as streams and networking classes can be avoided.

						if( member.Info.DeclaringType.Namespace?.StartsWith("System") ?? false )
						{
							// Among members declared in a System namespace, only those of
							// System.Version pass; any other is skipped, including members
							// inherited from framework base classes.
							switch( member.Info.DeclaringType.FullName )
							{
								case "System.Version":		break;
								default:					continue;
							}
						}

						if( member.IsPublic == false ) continue;

						object value;
						try
						{
							// A getter that throws is reported inline: a TargetInvocationException
							// is unwrapped to its inner exception, and the line ends with "# "
							// plus that message instead of a value.
							value = member.GetValue(objectEntry.Argument);
						}
						catch( Exception error )
						{
							Exception inner = error as TargetInvocationException;
							if( inner != null && (inner = inner.InnerException) != null )
							{
								error = inner;
							}

							result.Append((new string(' ', 2 * stack.Count) + member.Name).PadRight(ENTRY_WIDTH));
							result.AppendFormat(" {0,-" + ENTRY_WIDTH.ToString() + "}", member.Type.Name);
							result.Append("# " + error.Message);
							result.AppendLine();
							continue;
						}


						if( value == null ) continue;


						// Only sequences of reference-type elements match IEnumerable<object>
						// through covariance, so an empty List<int> is still printed while an
						// empty List<string> is omitted.
						var enumerable = value as IEnumerable<object>;
						if( enumerable != null && enumerable.Any() == false ) continue;

						if( value.GetType() == typeof(bool) && (bool)value == false ) continue;


						// The name and type are written without a line break; the pushed
						// ValueEntry is handled on the next pass and completes the same line.
						result.Append((new string(' ', 2 * stack.Count) + member.Name).PadRight(ENTRY_WIDTH));
						result.AppendFormat(" {0,-" + ENTRY_WIDTH.ToString() + "}", value.GetType().Name);

						stack.Push(new ValueEntry(value));
					}
					else
					{
						stack.Pop();
					}
				}
				else if ( entry is ValueEntry )
				{
					var valueEntry = entry as ValueEntry;
					object value = valueEntry.Value;

					// The entry is popped before any child is pushed, so a nested object takes its
					// place and its members indent two spaces deeper than the parent's members.
					stack.Pop();

					if ( value == null )
					{
						result.Append("(null)");
						result.AppendLine();
					}
					else if ( IsValueType(value.GetType()) )
					{
						if ( value is DateTime )
						{
							DateTime timevalue = (DateTime)value;
							// The default DateTime prints as "(default)"; any other value uses the
							// round-trip "O" format.
							if ( timevalue == default(DateTime) )
							{
								result.Append("(default)");
							}
							else
							{
								result.Append(timevalue.ToString("O"));
							}
						}
						else if ( value is int )
						{
							int intvalue = (int)value;
							// Integers show hex and decimal, for example 255 as "0x000000FF (255)"
							// and -1 as "0xFFFFFFFF (-1)".
							result.AppendFormat("0x{0} ({1})", intvalue.ToString("X8"), intvalue);
						}
						else if ( value is uint )
						{
							uint intvalue = (uint)value;
							result.AppendFormat("0x{0} ({1})", intvalue.ToString("X8"), intvalue);
						}
						else if ( value is long )
						{
							long intvalue = (long)value;
							result.AppendFormat("0x{0} ({1})", intvalue.ToString("X16"), intvalue);
						}
						else if ( value is ulong )
						{
							ulong intvalue = (ulong)value;
							result.AppendFormat("0x{0} ({1})", intvalue.ToString("X8"), intvalue);
						}
						else
						{
							result.AppendFormat("{0}", value);
						}
						result.AppendLine();
					}
					else if ( IsCompactType(value.GetType()) )
					{
						// Compact types are written with their ToString on one line instead of
						// being expanded member by member.
						result.AppendFormat("{0}", value);
						result.AppendLine();
					}
					else if ( value is Version )
					{
						Version version = value as Version;
						result.AppendFormat("{0}", version.ToString(3));
						result.AppendLine();
					}
					else if ( value is Type )
					{
						Type type = (value as Type);
						result.AppendFormat("[{0}]", type.FullName);
						result.AppendLine();
					}
					else if ( value is string )
					{
						string text = (string)value;
						string suffix = null;

						// Line breaks become markers first so each value stays on one output line;
						// the 80-character cut applies to the substituted text, so a 100-character
						// result prints its first 80 characters and " (100)".
						text = SubstituteString(text);

						int fullLength = text.Length;
						if ( 80 < text.Length )
						{
							text = text.Substring(0, 80);
							suffix = " (" + fullLength.ToString() + ")";
						}

						result.AppendFormat("\"{0}\" {1}", text, suffix);
						result.AppendLine();
					}
					else if ( value is byte[] )
					{
						byte[] bytes = value as byte[];
						int fullLength = bytes.Length;
						// Arrays longer than 32 bytes go through Extract(0, 32) before encoding,
						// while the number in parentheses is always the original length.
						if ( 32 < bytes.Length ) bytes = bytes.Extract(0, 32);
						result.AppendFormat("{0} ({1})", Base32Encoding.GetString(bytes), fullLength);
						result.AppendLine();
					}
					else if ( value is IEnumerable )
					{
						// A non-string sequence ends the current line empty and pushes a
						// ListEntry, so its elements follow as indented lines.
						result.AppendLine();
						stack.Push(new ListEntry(value as IEnumerable));
					}
					else if ( value is Exception )
					{
						// Exceptions are not walked member by member; their summary completes the
						// line.
						result.AppendLine((value as Exception).ToSummaryString());
					}
					else
					{
						result.AppendLine();


						// Objects are expanded only while the stack holds fewer than 12 entries;
						// deeper ones show just their name and type, which also bounds reference
						// loops that the namespace filter lets through.
						if( stack.Count < 12 )
						{
							stack.Push(new ObjectEntry(value));
						}
					}
				}
				else if ( entry is ListEntry )
				{
					ListEntry listEntry = entry as ListEntry;
					if ( listEntry.Enumerator.MoveNext() )
					{
						object value = listEntry.Enumerator.Current;
						// Elements have no member name, so the element's type name fills both
						// columns; a null element leaves both blank, and its ValueEntry then
						// prints "(null)".
						result.Append((new string(' ', 2 * stack.Count) + value?.GetType()?.Name).PadRight(ENTRY_WIDTH));
						result.AppendFormat(" {0,-" + ENTRY_WIDTH.ToString() + "}", value?.GetType()?.Name);
						stack.Push(new ValueEntry(value));
					}
					else
					{
						stack.Pop();
					}
				}
			}
			return result.ToString();
		}


		static bool IsCompactType ( Type type )
		{
			// Passing true also finds the attribute when it is inherited from a base class.
			return type.GetCustomAttributes(true).OfType<ObjectDebugCompactAttribute>().Any();
		}


		static bool IsValueType ( Type type )
		{
			return type.IsValueType;
		}

		static string SubstituteString ( string text )
		{
			// For example, "a\r\nb" becomes "a(CR)(LF)b".
			return text.Replace("\r","(CR)").Replace("\n","(LF)");
		}


		/// <summary>
		/// Marker base for the three entry kinds; the loop dispatches on the concrete type.
		/// </summary>
		abstract class StackEntry
		{
		}


		/// <summary>
		/// Holds the object whose members are listed and an enumerator over its data members in
		/// declared order, advanced one member per loop pass.
		/// </summary>
		class ObjectEntry : StackEntry
		{
			public object Argument;
			public IEnumerator<FieldOrPropertyMember> Enumerator;

			public ObjectEntry ( object argument )
			{
				this.Argument = argument;
				this.Enumerator = argument.GetType().GetDataMembersInDeclaredOrder().GetEnumerator();
			}

		}


		/// <summary>
		/// A value whose text is still owed to a line that already has its name and type columns.
		/// </summary>
		class ValueEntry : StackEntry
		{
			public object Value;

			public ValueEntry ( object value )
			{
				this.Value = value;
			}
		}


		/// <summary>
		/// Enumerator over a sequence, advanced one element per loop pass.
		/// </summary>
		class ListEntry : StackEntry
		{
			public IEnumerator Enumerator;

			public ListEntry ( IEnumerable list )
			{
				this.Enumerator = list.GetEnumerator();
			}
		}
	}
}
