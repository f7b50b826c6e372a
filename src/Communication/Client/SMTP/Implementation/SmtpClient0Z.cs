/*
 * Closes the abstract layer chain, adding only an empty constructor.
 */
namespace Communication.Client.SMTP.Implementation;

public abstract class SmtpClient0Z : SmtpClient06Validation
{
    protected SmtpClient0Z()
    {

    }
}
