/*
 * Internal contract giving a credential a settable protection service reference.
 */
namespace Security.P4363.Abstract;

using Security.P4363;

internal interface ICredentialToService
{
	IDatabaseProtectionService Service { get; set; }
}
