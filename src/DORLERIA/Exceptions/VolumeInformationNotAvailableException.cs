/*
 * Derives from NotSupportedException, so handlers catching that type also catch this one.
 */
using System;

namespace DORLERIA.Exceptions;

public class VolumeInformationNotAvailableException : NotSupportedException
{
    public VolumeInformationNotAvailableException(string message) : base(message)
    {
    }
}
