/*
 * Converts locators to and from text: "~" followed by the Base32 form of the locator's serialized
 * bytes, decoded through LocatorSerializer with an optional default repository.
 */
using Common;
using DORLERIA.Repositories;
using DORLERIA.Streams.Data;

namespace DORLERIA.Streams
{
    public static class LocatorFormatter
    {
        #region Base32 Locator Parser/Formatter

        public static string ToSourceString(this IStreamLocator locator)
        {
            return "~" + locator.EncodedData.ToBase32();
        }
        public static IStreamLocator FromSourceString(string source, IRepositoryLocator repository = null)
        {
            IStreamLocator locator = null;
            // A null source, or text without the "~" prefix, yields null rather than an exception.
            if (source?.StartsWith("~")??false)
            {
                var data = Base32Encoding.GetBytes(source.Substring(1));
                locator = new LocatorSerializer()
                    .WithDefaultRepository(repository)
                    .Deserialize(data);
            }
            return locator;
        }

        #endregion
    }
}
