/*
 * Stores the SMTP port, which defaults to 25; the Port override reads the field directly and
 * writes it through SetPort.
 */
namespace Communication.Client.SMTP.Implementation;

public abstract class SmtpClient04Parameters : SmtpClient03IO
{
    private int _port;

    protected SmtpClient04Parameters()
    {
        _port = 25;
    }
	
	//########################################################################

    #region CODE
     
    public override int Port
    {
        get => _port;
        set => SetPort(value);
    }

    private void SetPort(int value)
    {
        // Any value is stored as given, without a range check.
        _port = value;
    }

    #endregion
    //########################################################################
}
