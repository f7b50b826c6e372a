/*
 * Class-only attribute that holds a service type URI string in a read-only field, stored without
 * parsing.
 */
using System;

namespace QUASADEX.Attributes
{
  [AttributeUsage(AttributeTargets.Class)]
  public class ServiceTypeUriAttribute : Attribute
  {
    public readonly string URI;
    public ServiceTypeUriAttribute(string uri)
      {
      URI=uri;
      }
  }

}
