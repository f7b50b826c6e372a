namespace MIF.Extensions
{
    using System;
    using Common;
    using MIF.Reader;

    public static class MIResultExtensions
    {
        public static String ToSummaryString(this MIResult result)
        {
            return MIResultReader.ToSummaryString(result);
        }

        /// <summary>
        /// A short hand.
        /// </summary>
        public static MIResult WithException(this MIResult result, Exception error)
        {
            if (error != null)
            {
                error = error.PruneToSignificant();
                result = result.WithErrorMessage(error.ToSummaryString());
            }

            return result;
        }
    }
}
