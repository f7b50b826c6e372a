namespace Security.Catalogs.Abstract
{
using System.Collections.Generic;
using Security.Interfaces;
using Security.Interfaces.Catalogs;

/// <summary>
/// Base of the key store catalogs.
/// </summary>
public abstract class Catalog : ICatalog
{
    public abstract IEnumerable<CatalogKeyRecord> Read();

    public abstract void Update(CatalogKeyRecord record);

    public abstract void Delete(byte[] keyid);

    public abstract void Commit();

    public override string ToString() => GetType().Name;
}
}//EOF
