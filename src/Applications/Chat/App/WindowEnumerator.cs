using Common;

using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Applications.Chat.App;

/// <summary>
/// Finds a top-level window of the desktop by its title (user32), so that a window that is already
/// open is brought forward instead of opening another one.
/// </summary>
internal static class WindowEnumerator {
   delegate bool EnumWindowsProc (IntPtr hwnd, IntPtr lparam);

   [DllImport("user32.dll")]
   static extern bool EnumWindows (EnumWindowsProc callback, IntPtr lparam);

   [DllImport("user32.dll", CharSet = CharSet.Unicode)]
   static extern int GetWindowText (IntPtr hwnd, StringBuilder text, int maxcount);

   [DllImport("user32.dll")]
   static extern int GetWindowTextLength (IntPtr hwnd);

   [DllImport("user32.dll")]
   static extern bool IsWindowVisible (IntPtr hwnd);

   [DllImport("user32.dll")]
   static extern bool IsIconic (IntPtr hwnd);

   [DllImport("user32.dll")]
   static extern bool ShowWindow (IntPtr hwnd, int command);

   [DllImport("user32.dll")]
   static extern bool SetForegroundWindow (IntPtr hwnd);

   const int SW_RESTORE = 9;

   /// <summary>
   /// Brings forward the first visible top-level window whose title is <paramref name="title"/>,
   /// restoring it when minimized.
   /// </summary>
   /// <returns>
   /// True when such a window was found and brought forward; false when there is none, and where
   /// the platform has no user32 to ask.
   /// </returns>
   public static bool ActivateWindow (string title) {
      if (string.IsNullOrEmpty(title)) return false;
      try {
         var found = FindWindow(title);
         if (found == IntPtr.Zero) return false;
         if (IsIconic(found)) ShowWindow(found, SW_RESTORE);
         return SetForegroundWindow(found);
         }
      catch (Exception x) when (x is DllNotFoundException || x is EntryPointNotFoundException) {
         Log.Debug("M5049-07: no window enumeration on this platform ({0}); window {1} not found.",
                   x.GetType().Name, title.Quote());
         return false;
         }
      }

   static IntPtr FindWindow (string title) {
      var found = IntPtr.Zero;
      EnumWindows((hwnd, lparam) => {
         if (!IsWindowVisible(hwnd)) return true;
         var length = GetWindowTextLength(hwnd);
         if (length != title.Length) return true;
         var text = new StringBuilder(length + 1);
         GetWindowText(hwnd, text, text.Capacity);
         if (text.ToString() != title) return true;
         found = hwnd;
         return false;
         }, IntPtr.Zero);
      return found;
      }
   }
