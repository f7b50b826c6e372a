/*
 * Lists four types in a private array: the contingent manager, the viewer web handler, its
 * serialization and the viewer interface type set.
 */
using System;

using CUBE4744.Monitoring;

namespace CUBE4744.Configuration.Components
{
  public class CUBE4744_ComponentTypeSet
  {
    private readonly Type[] _types =
    {
    typeof(CUBE4744ContingentManager),
    typeof(CUBE4744.Monitoring.ContingentViewerWebHandler),
    typeof(CUBE4744.Monitoring.Serialization.ContingentViewerSerialization),
     typeof(ContingentViewerInterfaceTypeSet)
    };
  }
}
