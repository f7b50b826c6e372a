/*
 * Supplies records as objects together with their runtime record type; both methods carry
 * GeneratorIgnore.
 */
using Common;
using System.Collections.Generic;

namespace QUASADEX.Interfaces
{
    public interface IRecordSource
    {
        [GeneratorIgnore()]
        System.Type GetRecordType();
        
        [GeneratorIgnore()] 
        IEnumerable<object> GetRecords();
    }
}
