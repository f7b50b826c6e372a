using System;
using System.Linq;

namespace Communication.Client.SMTP.Implementation;

/// <summary>
/// Checks a message's parameters before it is submitted.
/// </summary>
public abstract class SmtpClient06Validation : SmtpClient04Parameters
{
    //########################################################################

    #region CODE

    /// <summary>
    /// A message needs a sender and at least one recipient, each with an address.
    /// </summary>
    protected SmtpMessageParameters ValidateMessageParameters(SmtpMessageParameters parameters)
    {
        if (parameters == null)
            throw new ArgumentNullException(nameof(parameters), "E2209-24: SMTP message parameters are required.");
        if (string.IsNullOrEmpty(parameters.Sender?.Address))
            throw new ArgumentException("E2209-25: SMTP message sender is required.");
        if (parameters.Recipients == null || parameters.Recipients.Length == 0 || parameters.Recipients.Any(r => string.IsNullOrEmpty(r?.Address)))
            throw new ArgumentException("E2209-26: SMTP message recipients are required.");
        return parameters;
    }

    #endregion
    //########################################################################
}
