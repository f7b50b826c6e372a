/*
 * Stores and fetches content in a database by its SHA-256 digest, through stored procedures. Put
 * buffers the whole input stream in memory while hashing it, sends the digest and bytes to the PUT
 * procedure, and returns the binary value from the first row the procedure answers with. Get sends
 * a digest to the GET procedure and returns the stream in that row's second column. Each call asks
 * the Connection delegate for its own connection, so no database state is shared between calls.
 */
using System;
using System.Diagnostics;
using System.Data;
using System.IO;
using Common;
using Common.Data;
using Common.Diagnostics;
using Security.Streams;
using DORLERIA.Content.Streams;
using DORLERIA.Database;
using DORLERIA.Database.Abstract;
using DORLERIA.Diagnostics;
using DORLERIA.Interfaces;

namespace DORLERIA.Database
{
    internal class AONDBCacheRepository
        : AONDBObject,
        IStreamRepository,
        IRepository
    {
        /// <summary>
        /// Gets the delegate that supplies database connections on demand.
        /// </summary>
        internal Func<IDbConnection> Connection
            { get; }

        /// <inheritdoc cref="IStreamRepository.Location"/>
        public string Location
            => ".";

        /// <summary>
        /// Bootstrap the database content instance.
        /// </summary>
        public AONDBCacheRepository(Func<IDbConnection> callback)
        {
            // The delegate is kept instead of a connection, so each Put or Get call invokes it
            // anew.
            this.Connection =
                callback;
        }

        public byte[] Put(
            Stream stream, object parameter = null)
        {
            Trace(true,
                $"M4186-13: DORLERIA database PUT "
                    + $"[{stream}] ...");

            var blob =
                default(byte[]);

            using (var dataout = new MemoryStream())
            using (var digester = new SHA256DigestWriteStream(dataout))
            using (var dbctx = new DbCommandContext(this.Connection(), true))
            {
                // Copying through the digester both fills dataout and hashes every byte, so the
                // digest read below covers the whole input.
                stream.CopyTo(digester);

                // The copy leaves the buffer positioned at its end; rewinding lets the Content
                // parameter start from the first byte.
                dataout.Position = 0;

                dbctx.PrepareProcedure("DORLERIA_P_Repository_PUT");

                dbctx.AddParameter(
                    "ContentKey",
                        digester.GetDigest());

                dbctx.AddParameter(
                    "Content",
                        dataout);

                Trace(true,
                    $"M4186-12: DORLERIA database PUT:",
                    dbctx
                        .ToDebugString());

                using (var dr = dbctx.Command.ExecuteReader())
                {
                    // Put fails if the procedure returns no row or if the row's first column is
                    // not 5.
                    Check(dr.Read());
                    // expecting VKDS
                    Check(5 == dr.ReadInt32(0));
                    // The returned key comes from the procedure's result, not from the locally
                    // computed digest.
                    blob = dr.ReadBinary(1);
                }
            }

            return blob;
        }

        public Stream Get(byte[] digest, object parameter = null)
        {
            Trace(true,
                $"M4188-06: DORLERIA database GET "
                    + $"[{digest.To7String()}] ...");

            var result =
                default(Stream);

            using (var dbctx = new DbCommandContext(this.Connection(), true))
            {
                dbctx.PrepareProcedure("DORLERIA_P_Repository_GET");

                dbctx.AddParameter(
                    "ContentKey",
                        digest);

                using (var dr = dbctx.Command.ExecuteReader())
                {
                    // A digest with no matching row fails this check instead of returning null.
                    Check(dr.Read());
                    result = dr.ReadStream(1);
                }
            }

            return result;
        }

        public bool Head(byte[] digest, object parameter = null)
        {
            Trace(true,
                $"M4188-05: TODO: DORLERIA database "
                    + $"HEAD");

            throw new NotImplementedException();
        }
    } // class AONDBCacheRepository
} // namespace DORLERIA.Database
