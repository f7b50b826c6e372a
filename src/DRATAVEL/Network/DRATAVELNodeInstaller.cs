using Common;
using DRATAVEL.Converters;
using DRATAVEL.Data;
using Security.Context;
using System;

namespace DRATAVEL.Network
{
  /// <summary>
  /// Provides a common installation supporting required for Spectrum server installations.
  /// </summary>
  class DRATAVELNodeInstaller
  {
    /// <summary>
    /// Checks the trace enabled state of the class type to determine whether name/value argument collecting should be performed.
    /// </summary>
    protected static bool Verbose => ClassTrace.IsTraceEnabled(typeof(DRATAVELNodeInstaller));

    /// <summary>
    /// Data is logged only when the condition holds, typically Verbose, so trace calls cost little
    /// otherwise.
    /// </summary>
    static void Trace(bool condition, string message, params object[] data)
    {
      if (condition)
        Log.CreateDebug().WithHeader("[{0,-30}] {1}", nameof(DRATAVELNodeInstaller), message).WithData(data).Submit();
    }

    /// <summary>
    /// Installs the certificate.
    /// </summary>
    /// <param name="fcc">The fcc.</param>
    /// <param name="credential">The credential.</param>
    /// <returns></returns>
    public static CertificateStatus CertificateInstall(DRATAVEL.Network.Abstract.IFunctionCallContext fcc, ISecurityContext credential)
    {
      CertificateStatus result =null;
      // A null credential installs nothing and returns null; RepositoryOwnerSet then does nothing
      // with that null.
      if (credential != null)
      {
        var cp = CertificateConverter.GetCertificateParameters(credential);
        result = fcc.DA.CertificateRegister(cp);
      }
      return result;
    }

    /// <summary>
    /// Installs the storage.
    /// </summary>
    /// <param name="fcc">The fcc.</param>
    /// <returns></returns>
    public static byte[] StorageInstall(DRATAVEL.Network.Abstract.IFunctionCallContext fcc)
    {
      // Blocking on Result runs the async install synchronously; an install failure surfaces
      // wrapped in an AggregateException.
      var installer = new CUBE4725StorageInstaller(fcc); var result = installer.Install().Result;
      return result.StorageKey;
    }

    /// <summary>
    /// Specifies the repository location.
    /// </summary>
    /// <param name="fcc">The fcc.</param>
    /// <param name="uri">The URI.</param>
    public static void RepositoryLocationSet(DRATAVEL.Network.Abstract.IFunctionCallContext fcc, string uri)
    {
      var cr = new ConfigurationRequest();
      cr.Action = ConfigurationAction.RepositoryLocationSet;
      // The location travels in the string argument slot of the request.
      cr.Argument2S = uri;
      fcc.DA.ConfigurationControl(cr);
    }

    /// <summary>
    /// Sets the repository owner.
    /// </summary>
    /// <param name="fcc">The fcc.</param>
    /// <param name="certstat">The certstat.</param>
    public static void RepositoryOwnerSet(DRATAVEL.Network.Abstract.IFunctionCallContext fcc, CertificateStatus certstat)
    {
      // Without a registered certificate no owner is set, so the call is silently skipped.
      if (certstat != null)
      {
        var cr = new ConfigurationRequest();
        cr.Action = ConfigurationAction.RepositoryOwnerSet;
        // The owner is identified by the certificate ID returned when the certificate was
        // registered.
        cr.Argument1 = certstat.CertificateID;
        fcc.DA.ConfigurationControl(cr);
      }
    }
  }
}
