using System;
using System.Reflection;

namespace Common.Implementation
{
	/// <summary>
	/// Abstraction of a property.
	/// </summary>
	public class PropertyMember : FieldOrPropertyMember
	{
		private PropertyInfo _info;

		/// <summary>
		/// Name of this property.
		/// </summary>
		public override string Name => Info.Name;

		/// <summary>
		/// Type of this property.
		/// </summary>
		public override Type Type => _info.PropertyType;

		/// <summary>
		/// Declaring type of this property.
		/// </summary>
		public override Type DeclaringType => _info.DeclaringType;

		/// <summary>
		/// Property info.
		/// </summary>
		public override MemberInfo Info => _info;

		/// <summary>
		/// Public accessibility.
		/// </summary>
		/// <remarks>
		/// <para>
		/// Referenced: https://stackoverflow.com/questions/2754235/how-deep-is-friend-in-c-sharp
		/// </para>
		/// <para>
		/// Reflection readme of C#: https://docs.microsoft.com/en-us/dotnet/framework/reflection-and-codedom/retrieving-information-stored-in-attributes.
		/// </para>
		/// </remarks>
		public override bool IsPublic => _info.GetGetMethod()?.IsPublic ?? false;
	
		/// <summary>
		/// Static member indication.
		/// </summary>
		public override bool IsStatic => (_info.GetGetMethod(true) ?? _info.GetSetMethod(true)).IsStatic;

		/// <summary>
		/// True if property is not writeable.
		/// </summary>
		/// <remarks>
		/// This is useful when unserializing objects. A read-only property
		/// has the far-reaching consequence that neither it nor any reachable
		/// object owned by a read-only-property value is modifiable anymore.
		/// </remarks>
		public override bool IsReadOnly => _info.CanRead && !_info.CanWrite;

		/// <summary>
		/// Initialize this property member
		/// </summary>
		/// <param name="info"></param>
		public PropertyMember(PropertyInfo info)
		{
			this._info = info;
		}

		/// <summary>
		/// Get the value of this property on instance o
		/// </summary>
		/// <param name="o"></param>
		/// <returns></returns>
		public override object GetValue(object o) => _info.GetValue(o);

		/// <summary>
		/// Set the value of this property on instance o
		/// </summary>
		/// <param name="o"></param>
		/// <param name="value"></param>
		public override void SetValue(object o, object value) => _info.SetValue(o, value);
	}
}
