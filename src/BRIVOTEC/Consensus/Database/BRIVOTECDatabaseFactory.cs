/*
 * Builds database accessors. The connection-string overload first has the schema installer apply
 * the BRIVOTEC schema through a host chosen by provider, logging any failure and rethrowing it as
 * ApplicationException. Only after that does it wrap the connection factory's GetConnection as the
 * accessor's connection source. The other overload skips schema work and uses the given factory as
 * it is.
 */
namespace BRIVOTEC.Consensus.Database
{
	using System;
	using System.Data;
	using System.Data.SqlClient;

	using Common;
	using Common.Data;

	using DRATAVEL.Security;
	using DRATAVEL.SQL;

	using BRIVOTEC.Consensus.Database.Abstract;

	using SOLDATRA.Client;


	public class BRIVOTECDatabaseFactory
	{
		public static IBRIVOTECDA CreateDatabase(string connectionstring, IAuthorizationTicket ticket)
		{
			Func<IDbConnection> connectionfactory;

			IDbConnectionFactory icf	= new DRATAVELDatabaseFactory(connectionstring);

			ValidateSchemaInstallation(DbConnectionFactory.GetBinding(connectionstring).Provider, connectionstring);

			connectionfactory	= icf.GetConnection;

			return new BRIVOTECDatabaseAccessor(connectionfactory, ticket);
		}

		public static IBRIVOTECDA CreateDatabase(Func<IDbConnection> dbfac, IAuthorizationTicket ticket)
		{
			return new BRIVOTECDatabaseAccessor(dbfac, ticket);
		}

		//	--- Private

		private static IDbConnection OpenMsSqlConnection(string cs)
		{
			IDbConnection db	= new SqlConnection();
			db.ConnectionString	= cs;
			db.Open();

			return db;
		}

		private static IDbConnection OpenVdbConnection(string cs)
		{
			IDbConnection db	= new VdbConnection(cs);
			db.Open();

			return db;
		}

		private static bool ValidateSchemaInstallation(string provider, string cs)
		{
			try
			{
				ISqlSchemaHost host	= GetSchemaHost(provider, cs);
				SqlSchemaInstaller installer= new SqlSchemaInstaller(host);

				installer.Install(new BRIVOTECDatabaseSchema());
			}
			catch (Exception ex)
			{
				// The error is logged with its summary and provider, and callers then see
				// ApplicationException with the original as the inner exception.
				Log.CreateError()
				.WithHeader("E4365-09: CUBE database configuration error:\n" + ex.ToSummaryString ())
				.WithFormattedData(new { provider })
				.WithExceptionData (ex)
				.Submit();

				throw new ApplicationException("E4744-18: CUBE 3924 database configuration error.", ex);
			}

			return true;
		}

		private static ISqlSchemaHost GetSchemaHost(string provider, string cs)
		{
			// A null provider falls back to "mssql". Matching ignores case, so "VDB" picks the Vdb
			// host, and any other name throws NotSupportedException.
			provider	= provider ?? "mssql";

			switch (provider.ToLower())
			{
			case "mssql":		return new MsSqlSchemaHost(cs);
			case "vdb":		return new VdbSchemaHost(cs);
			}

			throw new NotSupportedException("E4363-21: CUBE database provider " + provider.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " was not supported.");
		}

		/// <summary>
		/// Same provider choice as GetSchemaHost, but returns a connection that is not yet opened.
		/// </summary>
		private static IDbConnection GetConnection(string provider, string cs)
		{
			provider	= provider ?? "mssql";

			switch (provider.ToLower())
			{
			case "mssql":		return new SqlConnection(cs);
			case "vdb":		return new VdbConnection(cs);
			}

			throw new NotSupportedException("E4363-22: CUBE database provider " + provider.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " was not supported.");
		}
	}
}
