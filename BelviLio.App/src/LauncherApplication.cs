/*
 * Keeps the message loop running while any window shown through ShowWindow is open, and ends the
 * thread when the last one closes.
 */
using System.Windows.Forms;

public sealed class LauncherApplication : ApplicationContext {
  int windows;

  public static LauncherApplication Current { get; private set; }

  public LauncherApplication() {
    Current = this;
  }

  public void ShowWindow(Form form) {
    windows++;
    form.FormClosed += delegate {
      windows--;
      if (windows == 0) ExitThread();
    };
    form.Show();
  }
}
