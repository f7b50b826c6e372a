/*
 * Aggregate exception for manifest validation, holding a message alone or a message plus a
 * sequence of inner validation failures.
 */
using System;
using System.Collections.Generic;

namespace DORLERIA.Exceptions;

public class ManifestValidationException : AggregateException
{
    public ManifestValidationException(string message) : base(message)
    {
    }

    public ManifestValidationException(string message, IEnumerable<Exception> inners) : base(message, inners)
    {
    }
}
