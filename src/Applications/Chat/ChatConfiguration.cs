/*
 * Holds fixed chat settings: the service name, the URIs of the token and image-cache handlers, the
 * settings file name, and a switch of enabled features.
 */
namespace Applications.Chat
{
    static class ChatConfiguration
    {
        #region settings related

        public static string DigidServiceName { get => "syrotix"; }

        public static string TokenAcceptorURI { get => "/__token"; }

        public static string ImageCacheURI { get => "/__imagecache"; }

        public static string SettingsFileName { get => "settings.json"; }

        public static bool IsFeatureEnabled(string feature)
        {
            var result = false;
            // Only the four listed authentication features are enabled; any other name, including
            // null, gives false.
            switch (feature)
            {
                case "authentication-pfx":
                case "authentication-import":
                case "authentication-cube256":
                case "authentication-keystore":
                    result = true;
                    break;
            }

            return result;
        }

        #endregion
    }
}
