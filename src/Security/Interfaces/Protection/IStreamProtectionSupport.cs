using Security.Interfaces.Algorithms;

namespace Security.Interfaces.Protection
{
	/// <summary>
	/// What a block cipher protection offers to the streams built on it.
	/// </summary>
	public interface IStreamProtectionSupport
	{
		int BlockSize { get; }

		IGHASH CreateGHASH();
	}
}
