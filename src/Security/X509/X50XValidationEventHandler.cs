/*
 * Event handler signature taking a sender and X50XValidationEventArgs.
 */
namespace Security.X509
{
    public delegate void X50XValidationEventHandler(object sender, X50XValidationEventArgs args);
}
