/*
 * Base storage whose OpenCatalog rejects every datasource with NotSupportedException; subclasses
 * override it.
 */
using Security.Interfaces;
using System;

namespace Security.Persistence
{
    public abstract class Storage : ISecurityStorage
    {        
        public virtual ICatalog OpenCatalog(object datasource)
        {
            throw new NotSupportedException(
                $"Error E2060-13: datasource [{datasource}] is not supported.");
        }
    }
}
