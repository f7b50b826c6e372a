namespace Security.X500;

// Maps to GeneralName::$Choice e.g.
//
//   GeneralName ::= CHOICE {
//        otherName                       [0]     OtherName,
//        rfc822Name                      [1]     IA5String,
//        dNSName                         [2]     IA5String,
//        x400Address                     [3]     ORAddress,
//        directoryName                   [4]     Name,
//        ediPartyName                    [5]     EDIPartyName,
//        uniformResourceIdentifier       [6]     IA5String,
//        iPAddress                       [7]     OCTET STRING,
//        registeredID                    [8]     OBJECT IDENTIFIER }

public enum GeneralNameKind
{
	/// <summary>
	/// Tag zero, otherName, has no member here, so a zero tag does not map to any named value.
	/// </summary>
	rfc822Name = 1,
	dNSName = 2,
	x400Address = 3,
	directoryName = 4,
	ediPartyName = 5,
	uniformResourceIdentifier = 6,
	/// <summary>
	/// Unlike its neighbours, this member is capitalised, so it does not match the ASN.1 spelling
	/// iPAddress.
	/// </summary>
	IPAddress = 7,
	registeredID = 8,
}
