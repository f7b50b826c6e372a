/*
 * Turns CUBEConfigurationParameters into resolved directory paths and a database connection
 * string. GetDataDirectory resolves a relative DataDirectory against GetWorkingDirectory and
 * requires the result to exist. GetConnectionString uses DataDirectory, or the caller's override,
 * as given, without that resolution. Errors are reported by throwing, not by returning null.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using Common;

namespace DRATAVEL.Configuration
{
    public static class CUBEConfigurationExtensions
    {
        // CUBE5024
        public static String GetWorkingDirectory(this CUBEConfigurationParameters p)
        {
            String result;

            // WorkingDirectory is optional; when it is null the process's current directory is
            // used, and a relative value is rejected.
            String working = p.WorkingDirectory;

            if (working != null)
            {
                if (!Path.IsPathRooted(working))
                {
                    throw new ArgumentException("E5013-11: working directory absolute path required.");
                }

                // GetFullPath normalizes the rooted path, e.g. "/srv/cube/../data" becomes
                // "/srv/data".
                result = Path.GetFullPath(working);
            }
            else
            {
                result = Directory.GetCurrentDirectory();
            }

            return result;
        }

        // CUBE5084
        public static String GetDataDirectory(this CUBEConfigurationParameters p)
        {
            String result;

            String directory = p.DataDirectory;

            // A null, empty or whitespace DataDirectory skips to the ApplicationException below.
            if (directory != null && !String.IsNullOrWhiteSpace(directory))
            {
                if (!Path.IsPathRooted(directory))
                {
                    // A relative data directory is joined to the working directory, e.g.
                    // "/srv/cube" plus "data" gives "/srv/cube/data"; this throws if
                    // WorkingDirectory is relative.
                    String working = p.GetWorkingDirectory();    
                    directory = Path.Combine(working, directory);
                }

                // The directory must already exist; nothing is created here.
                if (Directory.Exists(directory))
                {
                    result = Path.GetFullPath(directory);
                }
                else
                {
                    throw new DirectoryNotFoundException("E4735-05: CUBE repository DATA directory " + directory.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " not found.");
                }
            }
            else
            {
                throw new ApplicationException("E4734-11: CUBE configuration parameter [DataDirectory] required.");
            }

            return result;
        }

        /// <summary>
        /// The provider defaults to MSSQL, a non-blank catalog is required for every provider, and
        /// Server is added only when it is configured.
        /// </summary>
        public static String GetConnectionString(this CUBEConfigurationParameters p, Boolean useblockdevicedriver = true, String datadirectory = null)
        {
            String result;

            NameValueCollection attributes = new NameValueCollection();

            String provider = p.DatabaseProvider ?? "MSSQL";

            attributes["Provider"] = provider;

            // MSSQL
            String catalog = p.DatabaseCatalogName;

            if (String.IsNullOrWhiteSpace(catalog))
            {
                throw new ArgumentException("E4630-06: catalog specification required.");
            }

            attributes["Initial Catalog"] = catalog;

            if (p.DatabaseServer != null)
            {
                attributes["Server"] = p.DatabaseServer;
            }

            // A datadirectory argument takes priority over the configured value; neither is
            // resolved or checked for existence.
            datadirectory = datadirectory ?? p.DataDirectory;

            switch (provider)
            {
                case "MSSQL":
                    {
                        // With no user name, Windows integrated security is used and the password
                        // is ignored; with a user name, the password is written even if it is
                        // null.
                        if (p.DatabaseUserName == null)
                        {
                            attributes["Integrated Security"] = "SSPI";
                        }
                        else
                        {
                            attributes["User ID"] = p.DatabaseUserName;
                            attributes["Password"] = p.DatabasePassword;
                        }
                        break;
                    }

                case "VDB":
                    {
                        // With the block device driver, Data Source is a file named after the
                        // catalog, e.g. "/data" and catalog "repo" give "/data/repo.dat";
                        // Path.Combine throws if the directory is null.
                        if (useblockdevicedriver)
                        {
                            // CUBE5086
                            attributes["Data Source"] = Path.Combine(datadirectory, catalog + ".dat");
                            attributes["BlockDeviceDriver"] = "cs:"; // indicator only of VDB
                        }
                        else
                        {
                            // CUBE5086
                            attributes["Data Source"] = datadirectory;
                        }
                        break;
                    }

                // Provider matching is exact and case-sensitive, so "mssql" or any unknown
                // provider throws here.
                default:
                    {
                        throw new NotSupportedException("E4735-11: database provider " + provider.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " was not supported.");
                    }
            }

            result = attributes.ToAttributeList();

            return result;
        }
    }
}
