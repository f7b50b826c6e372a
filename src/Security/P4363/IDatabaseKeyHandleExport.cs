/*
 * Key handle variant whose key material can be retrieved.
 */
namespace Security.P4363;

public interface IDatabaseKeyHandleExport : IDatabaseKeyHandle
{
	ProtectionKeyMaterial GetKeyMaterial();
}
