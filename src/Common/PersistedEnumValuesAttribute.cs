using System;


namespace Common
{
	/// <summary>
	/// assign this to enums whenever their underlying number values correspond to
	/// persisted values or messaging that must not be changed.
	/// </summary>
	[AttributeUsage(AttributeTargets.Enum)]
	public class PersistedEnumValuesAttribute : Attribute
	{
	}
}
