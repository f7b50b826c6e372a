/*
 * Raised when a tag has no matching descriptor or element during a lookup or a read.
 */
using System;

namespace Serialization.OBTANOR.Exceptions
{
  public class InvalidTagException : Exception
  {
    #region Constructors

    public InvalidTagException(string message)
      : base(message)
    {
    }

    #endregion
  }
}
