/*
 * Full-screen overlay that shows a marquee progress bar while loading, and switches to a message
 * with a retry button on failure or after a 45-second countdown. The countdown starts as soon as
 * the panel is built. ShowLoading restarts it, ShowFailure stops it, and Complete stops it and
 * hides the overlay.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

public sealed class LauncherLoadingPanel : Panel {
  readonly Label title, detail;
  readonly ProgressBar progress;
  readonly Button retry;
  readonly Timer deadline;

  public LauncherLoadingPanel(string text, Action retryAction) {
    title = new Label();
    detail = new Label();
    progress = new ProgressBar();
    retry = new Button();
    deadline = new Timer();
    Dock = DockStyle.Fill;
    BackColor = Color.FromArgb(16, 16, 20);
    var content = new Panel { Size = new Size(420, 230) };
    title.Text = text;
    title.ForeColor = Color.White;
    title.Font = new Font(SystemFonts.MessageBoxFont.FontFamily, 18, FontStyle.Bold);
    title.TextAlign = ContentAlignment.MiddleCenter;
    title.SetBounds(0, 0, 420, 70);
    detail.Text = "Preparando os arquivos. Aguarde…";
    detail.ForeColor = Color.Silver;
    detail.TextAlign = ContentAlignment.MiddleCenter;
    detail.SetBounds(0, 75, 420, 58);
    progress.Style = ProgressBarStyle.Marquee;
    progress.MarqueeAnimationSpeed = 25;
    progress.SetBounds(25, 145, 370, 8);
    retry.Text = "Tentar novamente";
    retry.BackColor = Color.FromArgb(237, 41, 57);
    retry.ForeColor = Color.White;
    retry.FlatStyle = FlatStyle.Flat;
    retry.SetBounds(110, 175, 200, 38);
    retry.Visible = false;
    // Resets the overlay and restarts the countdown before calling retryAction, which may be null.
    retry.Click += delegate { ShowLoading(); if (retryAction != null) retryAction(); };
    content.Controls.AddRange(new Control[] { title, detail, progress, retry });
    Controls.Add(content);
    // Recentres the fixed-height content box and clamps its width to 240–420. For a panel 300
    // pixels wide, the content is 272 wide, the bar 222, the button sits at 36 and the box at left
    // 14.
    Resize += delegate {
      content.Width = Math.Max(240, Math.Min(420, Width - 28));
      title.Width = detail.Width = content.Width;
      progress.Width = content.Width - 50;
      retry.Left = (content.Width - retry.Width) / 2;
      content.Left = (Width - content.Width) / 2;
      content.Top = Math.Max(12, (Height - content.Height) / 2);
    };
    deadline.Interval = 45000;
    deadline.Tick += delegate { ShowFailure("O carregamento está demorando mais que o esperado. Confira sua conexão e tente novamente."); };
    deadline.Start();
  }

  public void ShowLoading() {
    detail.Text = "Preparando os arquivos. Aguarde…";
    progress.Visible = true;
    retry.Visible = false;
    Visible = true;
    BringToFront();
    // Stopping before starting resets the countdown to a full 45 seconds.
    deadline.Stop();
    deadline.Start();
  }

  public void ShowFailure(string message) {
    deadline.Stop();
    detail.Text = message;
    progress.Visible = false;
    retry.Visible = true;
    Visible = true;
    BringToFront();
  }

  public void Complete() {
    deadline.Stop();
    Visible = false;
  }

  protected override void Dispose(bool disposing) {
    // The timer is not a child control, so it is disposed here.
    if (disposing) deadline.Dispose();
    base.Dispose(disposing);
  }
}
