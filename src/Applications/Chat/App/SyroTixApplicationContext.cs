/*
 * Runs the tray side of the program for the whole life of the message loop: the constructor builds
 * the menu, status form, console thread and tray icon, subscribes to the host's state changes and
 * then starts the host on a pool task. Host state changes drive the rest, opening the browser
 * while the host is configuring and showing its address once it runs. The menu's View item opens
 * the browser, Status shows the status form, and Quit exits the message loop so that
 * Application.Run returns. An optional console starts the host's interactive shell on its own
 * thread.
 */
using Common;
using Common.Logging;

using Microsoft.Win32;

using System;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Applications.Chat.App;

/// <summary>
/// Application context has the entire scope of the main application thread.
/// Terminating this application context will close the application; see
/// SyroTixLiteProgram.Main: Application.Run(AppContext);
/// </summary>
internal class SyroTixApplicationContext : ApplicationContext {
   [DllImport("kernel32.dll", SetLastError = true)]
   static extern bool AllocConsole ();

   [DllImport("kernel32.dll", SetLastError = true)]
   static extern bool FreeConsole ();

   public NotifyIcon TrayIcon { get; }

   public ContextMenuStrip ContextMenu { get; }

   public StatusForm Status { get; }

   public string Location => Host.Location;

   public CUBE4490Program Host { get; }

   public string ProgramTitle => "SyroTix Application";

   Thread ConsoleThread { get; }

   public SyroTixApplicationContext (CUBE4490Program host) {
      Host = host;
      ContextMenu = ValidateContextMenuStrip();
      Status = new StatusForm();
      // Background, so the shell waiting on console input does not outlive Quit.
      ConsoleThread = new Thread(ConsoleThreadBase) { IsBackground = true };
      TrayIcon = new NotifyIcon() {
         Icon = LoadIcon(),
         ContextMenuStrip = ContextMenu,
         Visible = true
      };
      // Subscribing before Start means a state change raised as soon as the host starts is not
      // missed.
      Host.StateChanged += OnHostStateChanged;
      // Start runs off the UI thread so the constructor returns and the message loop can begin,
      // which is why StateChanged may arrive on a pool thread.
      Task.Factory.StartNew(() => Host.Start());
      }

   Icon LoadIcon () {
      using var iconStream = GetType().Assembly.GetResourceStream("syrotix.ico");
      return new Icon(iconStream);
      }

   public override string ToString () => GetType().Name;

   void Trace (string message) =>
      Log.CreateDebug().WithHeader("[{0,-30}] {1}", this, message)
                       .Submit();

   protected override void Dispose (bool disposing) {
      Trace("M5049-04: CCL disposing ...");
      // Hiding the icon first takes it out of the notification area before the icon object is
      // released.
      TrayIcon.Visible = false;
      TrayIcon.Dispose();
      base.Dispose(disposing);
      Trace("M5049-04: CCL disposed.");
      }

   public void EnableConsole (bool enable) {
      if (enable) {
         // AllocConsole returns false when the process already has a console, so a repeated enable
         // without FreeConsole does nothing.
         if (AllocConsole()) {
            // A Thread can be started only once, so after FreeConsole and a later enable the
            // interactive thread, still running or with its shell finished, is not started again.
            if ((ConsoleThread.ThreadState & System.Threading.ThreadState.Unstarted) != 0) {
               ConsoleThread.Start();
               }
            }
         }
      else FreeConsole();
      }

   /// <summary>
   /// Builds the three menu items, with a separator keeping Quit apart from View and Status.
   /// </summary>
   ContextMenuStrip ValidateContextMenuStrip () {
      var strip = new ContextMenuStrip();
      var launchItem = new ToolStripMenuItem("View");
      launchItem.Click += OnViewClick;
      var statusItem = new ToolStripMenuItem("Status");
      statusItem.Click += Status_Click;
      var exitItem = new ToolStripMenuItem("Quit");
      exitItem.Click += Quit_Click;
      strip.Items.Add(launchItem);
      strip.Items.Add(statusItem);
      strip.Items.Add(new ToolStripSeparator());
      strip.Items.Add(exitItem);
      return strip;
      }

   void Status_Click (object? sender, EventArgs e) {
      Status.Show();
      }

   void Quit_Click (object sender, EventArgs e) {
      Application.Exit();
      }

   void OnViewClick (object sender, EventArgs e) {
      LaunchBrowser();
      }

   /// <summary>
   /// May be raised from the host's pool thread: the Status texts marshal their writes to the UI
   /// thread themselves (StatusText), and the browser is launched from the host's thread.
   /// </summary>
   void OnHostStateChanged (object? sender, EventArgs e) {
      // Configuring is checked first, so when both flags are true only the browser launch and
      // version display happen.
      if (Host.IsConfiguring) {
         Trace("M5011-05: host state configuring ...");
         LaunchBrowser();
         Status.appVersion.Text = GetType().Assembly.GetName()
                                                    .Version!.ToString();
         }
      else if (Host.IsRunning) {
         Trace("M5110-12: host running.");
         Status.appurl.Text = Host.Location;
         }
      }

   public void LaunchBrowser () {
      try {
         // Any exception from the registry lookup, the path handling or the process start is shown
         // in a message box instead of escaping into the event handler.
         LauncheSelectedBrowser();
         }
      catch (Exception x) {
         MessageBox.Show("E5049-01: launching browser failed:\n" +
                         x.ToSummaryString(), ProgramTitle,
                         MessageBoxButtons.OK, MessageBoxIcon.Hand);
         }
      }

   /// <summary>
   /// Reuses an existing window titled "SyroTix" if one is found; otherwise starts the default
   /// browser in app mode.
   /// </summary>
   void LauncheSelectedBrowser () {
      // An existing window is brought forward only when one is found and activated; otherwise a
      // new browser process is started.
      if (!WindowEnumerator.ActivateWindow("SyroTix"))
         {
         var url = Location;
         var info = new ProcessStartInfo();
         // When there is no default ProgId or command, FileName is null and the next lines throw,
         // which LaunchBrowser reports.
         info.FileName = GetBrowserExecutableFromProgId(GetDefaultBrowserProgId());
         var browserName =
            System.IO.Path.GetFileNameWithoutExtension(info.FileName)
                            .ToLower();
         Status.browserName.Text = browserName;

         Log.CreateHighlight().WithHeader("M5110-14: launch browser " +
            browserName.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " with arguments " + url)
            .Submit();
         // The log above shows the bare address, but the browser receives it as an --app argument.
         url = $"--app={Location}";
         info.Arguments = url;
         var process = Process.Start(info);
         }
      }

   void LaunchChrome () {
      if (!WindowEnumerator.ActivateWindow("SyroTix - Google Chrome")) {
         const string chromePath = @"C:\Program Files (x86)\Google\Chrome\Application\chrome.exe";

         Trace("M5011-04: launch chrome ...");
         Process.Start(new ProcessStartInfo {
            FileName = chromePath,
            Arguments = "--user-data-dir=c:\\temp --no-default-browser-check --new-tab " +
                        Location
         });
         }
      }

   void ConsoleThreadBase () {
      Trace("M5049-06: call RunInteractive() ...");
      // Log output is followed on the console before RunInteractive, which blocks this thread
      // until the shell ends.
      LogContext.Default.AddFollower(new ConsoleLogFollower());
      Host.Shell.RunInteractive();
      }

   /// <summary>
   /// Reads the per-user choice for http links; it returns null when the key or its ProgId value is
   /// missing.
   /// </summary>
   public static string GetDefaultBrowserProgId () {
      using var key = Registry.CurrentUser.OpenSubKey(
         @"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\http\UserChoice");

      if (key == null) return null;
      return key.GetValue("ProgId") as string;
      }

   public static string GetBrowserExecutableFromProgId (string progId) {
      // A null result at any step here leaves the caller with no executable path.
      if (string.IsNullOrEmpty(progId)) return null;

      string progKey = $@"{progId}\shell\open\command";

      using var key = Registry.ClassesRoot.OpenSubKey(progKey);
      if (key == null) return null;

      string cmd = key.GetValue(null) as string;
      if (string.IsNullOrEmpty(cmd)) return null;

      // Typical value: "\"C:\Program Files\...\chrome.exe\" --single-argument %1"
      int first = cmd.IndexOf('"');
      // For "\"C:\b\x.exe\" %1" the quotes are found at 0 and 11, and the substring from 1 with
      // length 10 is C:\b\x.exe; when there is no quote, first is -1, the search starts at 0 and
      // also gives -1, so the code falls through.
      int second = cmd.IndexOf('"', first + 1);

      if (first >= 0 && second > first)
         return cmd.Substring(first + 1, second - first - 1);

      // Fallback if not quoted
      int space = cmd.IndexOf(' ');
      // For "C:\b\x.exe %1" the space is at 10, giving C:\b\x.exe; a command with no space after
      // its first character is returned whole.
      return space > 0 ? cmd.Substring(0, space) : cmd;
      }
   }
