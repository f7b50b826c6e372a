using Common;
using DRATAVEL.Data;
using Security.Context;
using System;

namespace DRATAVEL.Network
{
  /// <summary>
  /// Represents the data content of CUBE# web application settings configuration element <c>applicationSpecific</c>.
  /// </summary>
  public class DRATAVELWebConfiguration
  {
    #region class members
    /// <summary>
    /// Specifies the minimum version of the web.config file structure which the web application can support.  It currently
    /// matches the initial version of release of DRATAVEL at this time (e.g., 2.0.0).  Higher level requirements are probably discovered at runtime.
    /// </summary>
    public static readonly Version MinimumVersionRequired = new Version(2, 0, 0);
    /// <summary>
    /// Specifies the maximum version of the web.config file structure which the web application supports.  This number increments
    /// for every release which has changes to the application specific section; it must be changed by the developer when the
    /// schema version in DRATAVEL is updated.
    /// </summary>
    public static readonly Version MaximumVersionSupported = new Version(2, 0, 9999);
    #endregion

    #region published properties
    /// <summary>
    /// These fields carry the applicationSpecific settings; a web.config version outside the
    /// minimum and maximum range above should not be mapped into them.
    /// </summary>
    public string ConnectionString;
    public string LocalCacheDirectory;
    public string LocalWebApplicationDirectory;
    public ISecurityContext Certificate;
    public string RepositoryLocation;
    public string ActiveBackupMediaURL;
    #endregion
  }
}
