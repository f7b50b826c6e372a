/*
 * Pairs a retention action code with a policy name.
 */
using Serialization.OBTANOR;

namespace DRATAVEL.Data
{
	public class RetentionParameters
	{
		public RetentionAction ActionCode;
		public string PolicyName;

		public RetentionParameters() { }
	}
}
