namespace DORLERIA.Database
{
    /// <summary>
    /// The disposition a registration procedure returns in column 2 of its result record;
    /// other values are passed through as the procedure returns them.
    /// </summary>
    public enum RegistrationDisposition : int
    {
        /// <summary>
        /// The registration failed (also what a null disposition reads as).
        /// </summary>
        Failed = 0,
    }
}
