using System;

using Applications.Chat.App;

using Microsoft.Win32;

using Xunit;

namespace Security.Tests.Chat
{
    /// <summary>
    /// View finds the browser from its ProgId's open command in the registry (Mono keeps it in files).
    /// </summary>
    public class BrowserLookupTests
    {
        [Fact]
        public void TheExecutableIsTakenFromAQuotedOrAnUnquotedOpenCommand()
        {
            var quoted = "SyroTixTest.Quoted." + Guid.NewGuid().ToString("N");
            var unquoted = "SyroTixTest.Unquoted." + Guid.NewGuid().ToString("N");
            try
            {
                using (var key = Registry.ClassesRoot.CreateSubKey(quoted + @"\shell\open\command"))
                {
                    key.SetValue(null, "\"/opt/My Browser/browser\" --single-argument %1");
                }
                using (var key = Registry.ClassesRoot.CreateSubKey(unquoted + @"\shell\open\command"))
                {
                    key.SetValue(null, "/usr/bin/chromium %1");
                }
                Assert.Equal("/opt/My Browser/browser", SyroTixApplicationContext.GetBrowserExecutableFromProgId(quoted));
                Assert.Equal("/usr/bin/chromium", SyroTixApplicationContext.GetBrowserExecutableFromProgId(unquoted));
                Assert.Null(SyroTixApplicationContext.GetBrowserExecutableFromProgId("SyroTixTest.Missing." + Guid.NewGuid().ToString("N")));
            }
            finally
            {
                Registry.ClassesRoot.DeleteSubKeyTree(quoted, false);
                Registry.ClassesRoot.DeleteSubKeyTree(unquoted, false);
            }
        }
    }
}
