/*
 * Adds a Delete shortcut to ICUBE4365Client that builds a RetentionRequest with the Delete action
 * for one content key and returns the result of Retain.
 */
using System;
using System.Runtime.Serialization.Json;
using System.Threading.Tasks;

using Common;
using Common.Logging;
using DRATAVEL.Data;
using Directive = DRATAVEL.Data.RetentionAction;

namespace DRATAVEL.Extensions
{
    public static class CUBEClientExtensions
    {
        public static async Task<RetentionResponse>
        Delete(this ICUBE4365Client client, byte[] contentkey)
        {
            var request = new RetentionRequest();

            request.Action = Directive.Delete;
            request.WithAffected(contentkey);

            // Exceptions from Retain reach the caller unchanged.
            RetentionResponse response = await client.Retain(request);
            return response;
        }
    }
}
