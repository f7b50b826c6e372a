/*
 * Reads, writes and deletes the authentication settings, kept as JSON in settings.json under the
 * configured settings directory. Loading swallows errors and returns null, while saving and
 * clearing let IO errors reach the caller. DisableSettings affects only loading.
 */
namespace Applications.Chat.Settings
{
    using Common;
    using System;
    using System.IO;
    using Newtonsoft;

    static class ChatHostSettingsManager
    {
        public static string SettingsDirectory { get => DORLERIA.Configuration.DORLERIAConfiguration.SettingsDirectory; }

        /// <summary>
        /// When set, LoadAuthenticationSettings returns null without reading the file.
        /// </summary>
        public static bool DisableSettings;

        private static string SettingsFileName { get => ChatConfiguration.SettingsFileName; }


        private static bool Verbose { get => Common.ClassTrace.IsTraceEnabled(typeof(ChatHostSettingsManager)); }

        private static void Trace(bool condition, Common.LogSeverity severity, string message, params object[] data)
        {
            // Messages are written only when condition holds, with the class name left-aligned in
            // a 30-character column before the text.
            if (condition)
                Common.Log.Create(severity).WithHeader("[{0,-30}] {1}", nameof(ChatHostSettingsManager), message).WithData(data).Submit();
        }

        /// <summary>
        /// Loads the local authentication settings, or returns null when none are available.
        /// </summary>
        /// <returns></returns>
        public static Data.AuthenticationSettings LoadAuthenticationSettings()
        {
            var result = (Data.AuthenticationSettings)null;

            var path = Path.Combine(SettingsDirectory, SettingsFileName);
            try
            {
                // A missing file or disabled settings leave the result null, and a file holding
                // the JSON literal null also gives null.
                if (!DisableSettings && File.Exists(path))
                {
                    var text = (string)null;
                    using (var reader = new StreamReader(File.OpenRead(path)))
                        text = reader.ReadToEnd();

                    // deserialize the file's existing contents or return null if it does not exist ...
                    result = Newtonsoft.Json.JsonConvert.DeserializeObject<Data.AuthenticationSettings>(text);

                    Trace(Verbose, Common.LogSeverity.debug, "M4488-09: CHAT loading authentication settings from " + path.Quote() + ":", Common.ObjectDebugFormatter.ToDebugString(result));
                }
            }
            catch (Exception ex)
            {
                // Any read or parse error is logged as a warning and yields null, so callers
                // cannot tell a broken file from a missing one.
                Common.Log.CreateWarning().WithHeader("W4483-03: CHAT application settings " + path.Quote() + " loading error ignored:").WithExceptionData(ex).Submit();
            }

            return result;
        }

        public static void SaveAuthenticationSettings(Data.AuthenticationSettings settings)
        {
            //// possible IO exceptions should end up to be visible in the debug output ...
            var path = Path.Combine(SettingsDirectory, SettingsFileName);

            var text = Newtonsoft.Json.JsonConvert.SerializeObject(settings);

            Trace(Verbose, Common.LogSeverity.debug, "M4978-06: CHAT save settings to " + path.Quote() + " ...");
            // Overwrites any existing file; a null settings object is written as the JSON literal
            // null.
            File.WriteAllText(path, text);
        }

        public static bool ClearAuthenticationSettings()
        {
            bool result;
            //// possible IO exceptions should end up to be visible in the debug output ...
            var path = Path.Combine(SettingsDirectory, SettingsFileName);
            // Returns true only when a file existed and was deleted; false means there was nothing
            // to clear.
            if (File.Exists(path))
            {
                File.Delete(path);
                result = true;
            }
            else result = false;
            return result;
        }
    }
}
