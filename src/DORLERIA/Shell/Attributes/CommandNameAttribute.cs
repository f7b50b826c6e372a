/*
 * Marks an instruction class with the command names that CommandParser maps to its static Parse
 * method; one attribute is allowed per class.
 */
using DORLERIA.Shell.Abstract;
using System;

namespace DORLERIA.Shell.Attributes
{
	[AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
	public class CommandNameAttribute : Attribute
	{
		#region Properties

		public string[] Names
		{
			get;
		}
		#endregion

		#region Constructor

		public CommandNameAttribute(params string[] names)
        {
            Names = names;
        }

        #endregion

    }
}
