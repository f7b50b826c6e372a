/*
 * Outcome of a service request, with Unknown as the zero default.
 */
namespace MIBEVIA.Data.Services;

public enum ServiceDisposition
{
    Unknown = 0,

    Unsuccessful = 1,

    Accepted = 2,

    Rejected = 3,
} 
