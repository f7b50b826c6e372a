using Common;
using Common.Logging;

using System;
using System.Windows.Forms;

namespace Applications.Chat.App;

/// <summary>
/// This SyroTix 'lite' application establishes a SyroTix
/// application context on windows with a system tray icon and
/// context menu. The purpose is so that the user need not
/// locate and launch a web browser to open one's SyroTix session, which is
/// just a web page. Instead the user simply clicks on the
/// SyroTix application, which appears in the system tray, and selects
/// 'view' to automatically open the default browser with the actual web page
/// in app mode.
/// </summary>
static class SyroTixLiteProgram {
   public static CUBE4490Program Host => CUBE4490Program.Instance;
   public static SyroTixApplicationContext? AppContext { get; private set; }

   const string DefaultLogServer = "https://logup.bralera.com:42102";

   /// <summary>
   /// The log server from the program's settings (appSettings "LogServer" of its .config); without
   /// the setting it is the default server, and an empty value turns log forwarding off.
   /// </summary>
   static string? GetLogServer () {
      var setting = System.Configuration.ConfigurationManager.AppSettings["LogServer"];
      if (setting == null) return DefaultLogServer;
      return string.IsNullOrWhiteSpace(setting) ? null : setting.Trim();
      }

   /// <summary>
   /// Windows Forms and the tray menu require a single-threaded apartment.
   /// </summary>
   [STAThread]
   static int Main (string[] args) {
      int exitcode = 0;

      Host.Parameters.LogServer = GetLogServer();
      Host.Parameters.ApplicationSource = "res://application.chat.ui.zip";
      // Parameters must be set before Initialize reads them, and the host must be initialized
      // before the context subscribes and starts it.
      Host.Initialize();
      AppContext = new SyroTixApplicationContext(Host);
      try {
         // Returns after Application.Exit from the Quit menu item.
         Application.Run(AppContext);
         Log.Debug("M5011-03: CCL terminating ...");
         }
      catch (Exception x) {
         Log.CreateError()
            .WithHeader("E5011-08; CCL application error: " + x.Message)
            .WithExceptionData(x)
            .Submit();
         // Nonzero exit code signals the run ended with an unhandled exception.
         exitcode = 9;
         }
      finally {
         // The context removes the tray icon before the host is disposed, so no stale icon remains
         // after exit.
         AppContext.Dispose();
         Host.Dispose();
         }
      Log.Debug("M5011-03: CCL exitcode {0}.", exitcode);
      return exitcode;
      }
   }
