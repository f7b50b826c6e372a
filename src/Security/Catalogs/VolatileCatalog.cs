/*
 * Catalog that stores nothing: Read yields no records, and Update, Delete and Commit have no
 * effect.
 */
namespace Security.Catalogs
{
using global::Serialization.BER;
using System.Collections.Generic;
using Security.Serialization;
using Security.Exceptions;
using Security.Interfaces;
using Security.Interfaces.Catalogs;
using Security.Diagnostics;
using Security.Catalogs.Abstract;

public class VolatileCatalog : Catalog
{
    public override IEnumerable<CatalogKeyRecord> Read()
    {
        // Yields an empty sequence, not null.
        yield break;
    }

    public override void Update(CatalogKeyRecord record)
    {
    }

    public override void Delete(byte[] keyid)
    {
    }

    public override void Commit()
    {
    }
}
}//EOF
