using System;
using System.Reflection;

namespace Common.Implementation
{
	/// <summary>
	/// Class abstracting a field of an object
	/// </summary>
	public class FieldMember : FieldOrPropertyMember
	{
		/// <summary>
		/// Always set by the constructor; Name reads it through Info, the other members read it
		/// directly.
		/// </summary>
		private FieldInfo _info;

		/// <summary>
		/// Name of this field
		/// </summary>
		public override string Name => Info.Name;

		/// <summary>
		/// Type of this field
		/// </summary>
		public override Type Type => _info.FieldType;

		/// <summary>
		/// Declaring type of this field
		/// </summary>
		public override Type DeclaringType => _info.DeclaringType;
		
		/// <summary>
		/// Field info
		/// </summary>
		public override MemberInfo Info => _info;
		
		/// <summary>
		/// Public accessibility
		/// </summary>
		/// <remarks>
		/// <para>
		/// Definitions referenced: https://stackoverflow.com/questions/2754235/how-deep-is-friend-in-c-sharp
		/// </para>
		/// <para>
		/// Reflection readme of C#: https://docs.microsoft.com/en-us/dotnet/framework/reflection-and-codedom/retrieving-information-stored-in-attributes.
		/// </para>
		/// </remarks>
		public override bool IsPublic => _info.IsPublic;
		
		/// <summary>
		/// Static member indication.
		/// </summary>
		public override bool IsStatic => _info.IsStatic;
		
		/// <summary>
		/// Read only field, does not allow to change value.
		/// </summary>
		public override bool IsReadOnly => false;

		/// <summary>
		/// Initialize field member
		/// </summary>
		/// <param name="info"></param>
		public FieldMember(FieldInfo info)
		{
			// A null info is accepted here; every member then fails on first access.
			this._info = info;
		}

		/// <summary>
		/// Get the field's value
		/// </summary>
		/// <param name="o"></param>
		/// <returns></returns>
		public override object GetValue(object o) => _info.GetValue(o);

		/// <summary>
		/// Set the field's value
		/// </summary>
		/// <param name="o"></param>
		/// <param name="value"></param>
		public override void SetValue(object o, object value) => _info.SetValue(o, value);
	}
}
