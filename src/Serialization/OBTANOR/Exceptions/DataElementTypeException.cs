/*
 * Raised when a member value does not have the runtime type its element writer expects.
 */
using System;

namespace Serialization.OBTANOR.Exceptions
{
  public class DataElementTypeException : Exception
  {
    #region Constructors

    public DataElementTypeException(string message)
      : base(message)
    {
    }

    #endregion
  }
}
