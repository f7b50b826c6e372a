using System;
using Common;
using BRIVOTEC.Network.Abstract;
using BRIVOTEC.Network.Exceptions;
using BRIVOTEC.Security;
using BRIVOTEC.Security.Abstract;
using BRIVOTEC.Security.Data;

namespace BRIVOTEC.Network.Logical
{
/// <summary>
/// Holds the lazily created security provider and address manager; the address manager is built
/// from the security provider, so the first use of AM also creates Security.
/// </summary>
public static class NetworkAddressManager
{
    private static readonly Lazy<ISecurityProvider> _security;
    private static readonly Lazy<IAddressManager> _addressmanager;

    static NetworkAddressManager()
    {
        // Must be assigned in the static constructor because the field is declared after this
        // point; Random is not thread-safe, so every caller locks on the shared
        // generator.
        _random = new Random();
        _security = new Lazy<ISecurityProvider>(CreateDefaultSecurityProvider);
        // Lazy defers provider creation until first use, so merely loading this class never
        // touches the security subsystem.
        _addressmanager = new Lazy<IAddressManager>(CreateAddressManager);
    }    
    
    public static ISecurityProvider Security => _security.Value;
    public static IAddressManager AM => _addressmanager.Value;

    public static bool Verbose => ClassTrace.IsTraceEnabled(typeof(NetworkAddressManager));
    
    //------------------------------------------------------------<TRACE>
    private static void Trace(bool condition, string message)
    {   if (condition)
        {   Log.CreateDebug().WithHeader("[{0,-30}] {1}", nameof(NetworkAddressManager), message).Submit();
        }
    }
    //------------------------------------------------------------</TRACE>

    private static Random _random;

    private static ISecurityProvider CreateDefaultSecurityProvider()
    {
        return SecurityFactory.CreateProvider();
    }

    private static IAddressManager CreateAddressManager()
    {
        return new AddressManager(Security);
    }

    public static string GetRandomNetworkName(string prefix)
    {
        // Next(1, 10000) yields 1 to 9999; D4 pads to four digits, e.g. prefix "B" and 42 give
        // "B0042".
        int randomid;
        lock (_random) randomid = _random.Next(1, 10000);
        // A prefix longer than one character is used verbatim with no random suffix, so repeated
        // calls return the same name; an empty prefix yields only the four digits.
        return (prefix.Length > 1)? prefix: $"{prefix}{randomid:D4}";
    }

    /// <summary>
    /// Allocates a network address on the security subsystem.
    /// </summary>
    /// <returns>Security address</returns>
    public static NetworkAddress AllocateAddress(string prefix = "B")
    {   /* ... compute a random network name ... */
        int randomid;
        lock (_random) randomid = _random.Next(1, 10000);
        // Same naming rule as GetRandomNetworkName, duplicated inline.
        string randomname = (prefix.Length > 1)? prefix: $"{prefix}{randomid:D4}";
        /* ... try to obtain requested address ... */
        NetworkAddress result = AM.Compute(randomname, key: null);
        Trace(Verbose, $"M4049-04: address {result} allocated ({randomname}).");
        /* ... exit gracefully ... */
        return result;
    }

    /// <summary>
    /// Creates network address from public key.
    /// </summary>
    public static NetworkAddress ComputeAddress(string networkname, object key = null)
    {
        // A null name falls back to "X" plus four random digits, so two such calls usually yield
        // different addresses.
        networkname = networkname ?? GetRandomNetworkName("X");
        return AM.Compute(networkname, key);
    }

    /// <summary>
    /// Creates network address from public key.
    /// </summary>
    public static NetworkAddress ComputeAddress(Subject subject)
    {
        return AM.Compute(subject.NetworkName, subject.PublicKey);
    }

    /// <summary>
    /// Creates a certificate.
    /// </summary>
    public static Certificate CreateCertificate(NetworkAddress address)
    {
        // The certificate is issued under the address's own public key, with the subject carrying
        // that same key.
        return Security.CreateCertificate(address.PublicKey, new Subject(address.NetworkName, address.PublicKey), CertificateDisposition.Active);
    }

    /// <summary>
    /// Loads an address from persisted settings.
    /// </summary>
    public static NetworkAddress LoadAddress(object argument) => AM.Load(argument);

    /// <summary>
    /// Ensures that a network address is given.
    /// </summary>
    public static NetworkAddress ValidateAddress(NetworkAddress address)
    {
        // Returns the argument unchanged so it can be used inline in expressions.
        if (address == null) throw new NetworkAddressRequiredException("E3964-11: network address required.");
        else return address;
    }
}
}
