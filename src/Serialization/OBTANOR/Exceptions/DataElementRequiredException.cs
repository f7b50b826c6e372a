/*
 * Raised when a required element has no value to write during serialization.
 */
using System;

namespace Serialization.OBTANOR.Exceptions
{
  public class DataElementRequiredException : Exception
  {
    public DataElementRequiredException(string message)
      : base(message)
    {
    }
  }
}
