using System.Drawing;
using System.Windows.Forms;

namespace Applications.Chat.App;

/// <summary>
/// The window the tray menu's 'Status' item shows: the program's version, the address of the chat
/// server and the browser that was launched on it. Closing it hides it, so that it can be shown again.
/// </summary>
internal class StatusForm : Form {
   internal readonly StatusText appVersion = new StatusText();

   internal readonly StatusText appurl = new StatusText();

   internal readonly StatusText browserName = new StatusText();

   /// <summary>
   /// Must run on the UI thread: the handles are created here, so that writes from other threads
   /// are recognized and marshalled.
   /// </summary>
   public StatusForm () {
      Text = "SyroTix Status";
      FormBorderStyle = FormBorderStyle.FixedDialog;
      MaximizeBox = false;
      MinimizeBox = false;
      ShowInTaskbar = false;
      StartPosition = FormStartPosition.CenterScreen;
      ClientSize = new Size(420, 96);

      var table = new TableLayoutPanel() {
         Dock = DockStyle.Fill,
         ColumnCount = 2,
         RowCount = 3,
         Padding = new Padding(8)
      };
      table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 80));
      table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
      AddRow(table, 0, "Version:", appVersion);
      AddRow(table, 1, "Address:", appurl);
      AddRow(table, 2, "Browser:", browserName);
      Controls.Add(table);

      _ = Handle;
      foreach (var text in new Control[] { appVersion, appurl, browserName }) {
         _ = text.Handle;
         }
      }

   static void AddRow (TableLayoutPanel table, int row, string caption, StatusText value) {
      table.RowStyles.Add(new RowStyle(SizeType.Percent, 33));
      table.Controls.Add(new Label() { Text = caption, AutoSize = true }, 0, row);
      value.AutoSize = true;
      table.Controls.Add(value, 1, row);
      }

   /// <summary>
   /// The user closing the window hides it; the form stays for the next 'Status'. Any other close
   /// (application exit, shutdown) proceeds.
   /// </summary>
   protected override void OnFormClosing (FormClosingEventArgs e) {
      if (e.CloseReason == CloseReason.UserClosing) {
         e.Cancel = true;
         Hide();
         }
      base.OnFormClosing(e);
      }
   }
