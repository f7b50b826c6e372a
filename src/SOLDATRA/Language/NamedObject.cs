using SOLDATRA.LogicalSchema;
using System;

namespace SOLDATRA.Language
{
	// for all objects that are identified by a name and possibly a datatype

	internal abstract class NamedObject : Bucket
	{
		/// <summary>
		/// Never null; the constructor rejects a null name.
		/// </summary>
		public string Name { get; }

		public NamedObject(string name,IDataType datatype = null) : base(datatype)
		{
			Name = name ?? throw new ArgumentNullException();
		}

		public override string ToString()
		{
			return GetType().Name + "(" + Name + ")";
		}

		/// <summary>
		/// Case-insensitive comparison, so "Orders" and "ORDERS" match.
		/// </summary>
		public bool IsMatch(string name)
		{
			return String.Compare(Name, name, true) == 0;
		}
	}
}
