/*
 * Pairs an integer kind with a raw byte value to form one catalog attribute.
 */
using System;

namespace Security.Interfaces.Catalogs
{
    public class CatalogAttribute
	{	
		public Int32 Kind;
		public byte [] Value;
	}
}
