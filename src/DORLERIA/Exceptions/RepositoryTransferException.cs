/*
 * Aggregate exception for repository transfers, grouping several inner failures under one summary
 * message.
 */
using System;
using System.Collections.Generic;

namespace DORLERIA.Exceptions;

public class RepositoryTransferException : AggregateException
{
    public RepositoryTransferException(string message, IEnumerable<Exception> inner) : base(message, inner)
    {
    }
}
