/*
 * Supplies through ITypeSet.GetTypes a fixed list of the request, result, collection and error
 * types that the contingent viewer interface exchanges.
 */
using System;
using System.Collections.Generic;

using Common;

using DRATAVEL.Data;
using CUBE4744.Monitoring.Data;

namespace CUBE4744.Configuration
{
  using Errors = QUASADEX.Commands.Errors;

  internal class ContingentViewerInterfaceTypeSet : ITypeSet
  {
    public IEnumerable<Type> GetTypes() => _types;

    /// <summary>
    /// Static and shared by every instance; GetTypes hands out this same array.
    /// </summary>
    private readonly static Type[] _types =
    {
      typeof(ViewerRequest),

      typeof(ContingentStatusResult),
      typeof(ContingentStatusCollection),

      typeof(ContingentNodeResult),
      typeof(ContingentNodeCollection),

      typeof(Errors.ExceptionErrorInfo),

      typeof(ContingentConnectionResult),
      typeof(ContingentConnectionCollection)
    };

  }
}
