/*
 * Formats a tag's data may take, with undefined as zero.
 */
namespace Serialization.BER;

using System.Security.Cryptography.X509Certificates;

public enum TagDataFormat
{
    undefined = 0,
    binary = 1,
    text = 2,
    integer = 3,
    date = 4,
    objectidentifier = 5,
}
