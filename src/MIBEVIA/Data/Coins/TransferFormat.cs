/*
 * Enumerates the forms a transfer can be encoded in, with Invalid last.
 */
namespace MIBEVIA.Data.Coins;

public enum TransferFormat
{
    Binary,

	AsciiText,

    QRCode,

	ApplicationURI,

	BrowserURI,

	Invalid
}
