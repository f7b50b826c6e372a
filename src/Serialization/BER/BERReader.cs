namespace Serialization.BER
{
    using System;

    using BERSerializeMethod = System.Func<BERReader, object>;

    /// <summary>
    /// Events reported while walking tag-length-value data, with EOF after the last element.
    /// </summary>
    public enum TLVParseEvent
	{
		ERROR,
		READ,
		ENTER,
		LEAVE,
		VALUE,
        EOF,
	}

	public enum TagClass
	{
		UNIVERSAL,
		APPLICATION,
		CONTEXT,
		PRIVATE
	}

	/// <summary>
	/// X690 and EMV select which tag coding rules are used.
	/// </summary>
	public enum TagMode
	{
		X690,
		EMV
	}	
}
