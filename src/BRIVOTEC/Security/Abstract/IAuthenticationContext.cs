/*
 * Authentication exchange through byte-array Transact calls, with status, error, and session key
 * derivation that takes an optional tweak.
 */
using System;

namespace BRIVOTEC.Security.Abstract
{
    public interface IAuthenticationContext
    {
        bool IsAuthenticated { get; }

        Exception Error { get; }

        byte[] Transact(
            byte[] message);

        byte[] DeriveSessionKey(byte[] tweak = null);
    }
}
