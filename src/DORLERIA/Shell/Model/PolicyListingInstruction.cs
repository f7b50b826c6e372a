/*
 * Implements the policy-list command (alias pl), which asks the repository service for its
 * retention policies and prints them. The actor comes from ActorUserName, and the repository comes
 * from Repository or, when that is null, from ic.GetRepository(). Parse ignores all tokens, so
 * these properties can only be set from code. Result holds the returned list, which may be null
 * when no policies came back.
 */
using DORLERIA.Shell.Abstract;
using DORLERIA.Shell.Attributes;
using DRATAVEL.Data;
using Security.Context;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DORLERIA.Shell.Model
{
	[CommandName("policy-list", "pl")]
	public class PolicyListingInstruction
		: InstructionModelAsync
	{
		public string ActorUserName { get; set; }

		public IRepositoryLocator Repository { get; set; }
		public List<RetentionPolicyStatus> Result { get; private set; }

		public static PolicyListingInstruction Parse(
			IEnumerable<string> tokens)
		{
			return new PolicyListingInstruction();
		}

		public override async Task ExecuteAsync(IInstructionContext ic)
		{
			var actor =
				ic.GetSecurity(
					this.ActorUserName);
			var repository =
				this.Repository ??
				ic.GetRepository();

			repository.GetRepositoryService(
				out DRATAVEL.ICUBE4365Client client,
				actor);

			var qretain =
				new RetentionRequest()
				{
					Action =
						RetentionAction.PolicyListing
				};

			var qresponse =
				await client.Retain(qretain);

			this.Result =
				qresponse.Policies;

			if (qresponse.Policies is not null)
			{
				ic.PrintPolicies(
					actor,
					qresponse.Policies);
			}
			else
			{
				ic.Print(
					$"D4740-05: no retention policies found.");
			}
		}
	}
}
