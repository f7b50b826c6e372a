using System.Collections.Generic;
using Security.Interfaces.Catalogs;

namespace Security.Interfaces
{
	/// <summary>
	/// The persistent record of a key store: records are read, updated and deleted, and the
	/// changes made durable by Commit.
	/// </summary>
	public interface ICatalog
	{
		IEnumerable<CatalogKeyRecord> Read();

		void Update(CatalogKeyRecord record);

		void Delete(byte[] keyid);

		void Commit();
	}
}
