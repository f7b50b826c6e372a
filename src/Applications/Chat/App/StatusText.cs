using System;
using System.Windows.Forms;

namespace Applications.Chat.App;

/// <summary>
/// A label of the StatusForm that may be written from any thread: the host reports its state on a
/// pool thread, so a write from a thread other than the one that created the control is marshalled
/// to that thread.
/// </summary>
internal class StatusText : Label {
   public override string Text {
      get => base.Text;
      set {
         if (InvokeRequired) {
            // Asynchronous, so the host thread never waits on the UI thread (which may itself wait
            // on the host while it is disposed).
            BeginInvoke(new Action(() => base.Text = value));
            }
         else base.Text = value;
         }
      }
   }
