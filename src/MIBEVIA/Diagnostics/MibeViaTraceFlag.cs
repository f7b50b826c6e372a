namespace MIBEVIA.Diagnostics
{
    /// <summary>
    /// Base of the voucher trace flags; a flag is identified by its type (see ClassTrace).
    /// </summary>
    public abstract class MibeViaTraceFlag
    {
        protected MibeViaTraceFlag()
        {
        }
    }
}
