/*
 * A single-window launcher hosts a WebView2 browser confined to one https site, with a toolbar of
 * shortcuts and a loading overlay. When the form is first shown, Start builds the browser profile,
 * hooks the navigation events and opens the first page. Each navigation is registered with the
 * navigation-state object as it starts and checked against it when it completes, so the overlay
 * and status text follow only the current load. Given "--self-test" and a report path, the
 * launcher writes a JSON summary of the loaded page to that file and closes.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

public sealed class Launcher : Form {
  private const string Home = "https://belvilio.example/";
  private readonly WebView2 web = new WebView2();
  private readonly Label status = new Label();
  private readonly LauncherNavigationState navigation = new LauncherNavigationState();
  private readonly LauncherLoadingPanel loading;
  private readonly bool smoke;
  private readonly string report;

  public Launcher(string[] args) {
    // Self-test needs at least two arguments: the flag first and the report path second; anything
    // else starts the launcher normally.
    smoke = args.Length >= 2 && args[0] == "--self-test";
    report = smoke ? Path.GetFullPath(args[1]) : null;
    Text = "BelviLio";
    BackColor = Color.FromArgb(16, 16, 18);
    Size = new Size(1280, 820);
    MinimumSize = new Size(900, 640);
    StartPosition = FormStartPosition.CenterScreen;
    Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);

    var bar = new FlowLayoutPanel {
      Dock = DockStyle.Top,
      Height = 48,
      BackColor = Color.FromArgb(24, 24, 28),
      Padding = new Padding(10, 7, 0, 0)
    };
    AddButton(bar, "Biblioteca", delegate { Navigate("#biblioteca"); });
    AddButton(bar, "Loja", delegate { Navigate("#loja"); });
    AddButton(bar, "Jogar", delegate { Navigate("jogos/banana-rush/"); });
    AddButton(bar, "Atualizar", delegate {
      if (web.CoreWebView2 != null) web.Reload();
    });
	  // Toggles between windowed and borderless full screen: from a sizable window it removes the
	  // border and maximizes, and the next click restores the border and the normal size.
	  AddButton(bar, "Tela cheia", delegate {
	    bool full = FormBorderStyle == FormBorderStyle.None;
	    FormBorderStyle = full ? FormBorderStyle.Sizable : FormBorderStyle.None;
	    WindowState = full ? FormWindowState.Normal : FormWindowState.Maximized;
	  });
    status.ForeColor = Color.FromArgb(170, 170, 180);
    status.AutoSize = true;
    status.Padding = new Padding(12, 7, 0, 0);
    status.Text = "Conectando…";
    bar.Controls.Add(status);

    web.Dock = DockStyle.Fill;
    web.DefaultBackgroundColor = BackColor;
    // The overlay's retry abandons the navigation it waited for and loads the page again.
    loading = new LauncherLoadingPanel("BelviLio", delegate {
      navigation.CancelActive();
      if (web.CoreWebView2 != null) web.Reload();
    });
    // Add order sets z-order: the bar, added last, takes the top edge first and the web view fills
    // the rest, while the overlay, added first, stays in front of the web view.
    Controls.Add(loading);
    Controls.Add(web);
    Controls.Add(bar);
    Shown += async delegate { await Start(args); };
  }

  private void AddButton(FlowLayoutPanel bar, string text, Action action) {
    var b = new Button {
      Text = text,
      AutoSize = true,
      Height = 32,
      FlatStyle = FlatStyle.Flat,
      BackColor = Color.FromArgb(38, 38, 44),
      ForeColor = Color.White,
      Margin = new Padding(0, 0, 6, 0)
    };
    b.FlatAppearance.BorderSize = 0;
    b.Click += delegate { action(); };
    bar.Controls.Add(b);
  }

  /// <summary>
  /// Before Start finishes initializing the browser, CoreWebView2 is null and the button clicks do
  /// nothing.
  /// </summary>
  private void Navigate(string path) {
    if (web.CoreWebView2 != null) web.CoreWebView2.Navigate(Home + path);
  }

  private static void OpenExternal(string url) {
    // Any failure to start the external handler is swallowed, so a bad URL has no visible effect.
    try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
  }

  private async System.Threading.Tasks.Task Start(string[] args) {
    try {
      string root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
      // Self-test runs use their own profile folder, so they don't share browsing data with normal
      // sessions.
      string folder = Path.Combine(root, "BelviLio", smoke ? "SmokeProfile" : "Profile");
      var environment = await CoreWebView2Environment.CreateAsync(null, folder, null);
      await web.EnsureCoreWebView2Async(environment);
      web.CoreWebView2.Settings.AreHostObjectsAllowed = false;
      web.CoreWebView2.Settings.IsWebMessageEnabled = false;
      // Every permission request from page content is refused.
      web.CoreWebView2.PermissionRequested += delegate(object sender, CoreWebView2PermissionRequestedEventArgs e) {
        e.State = CoreWebView2PermissionState.Deny;
      };
      web.CoreWebView2.NavigationStarting += delegate(object sender, CoreWebView2NavigationStartingEventArgs e) {
        // The id is registered before the checks, so a navigation that is rejected can still be
        // marked cancelled and its completion ignored.
        navigation.Begin(e.NavigationId);
        Uri uri;
        bool secure = Uri.TryCreate(e.Uri, UriKind.Absolute, out uri) && uri.Scheme == "https";
        if (!secure) { e.Cancel = true; navigation.Cancel(e.NavigationId); return; }
        // An https address on another host is blocked here and opened in the default browser, for
        // example a link to a help site.
        if (uri.Host != "belvilio.example") { e.Cancel = true; navigation.Cancel(e.NavigationId); OpenExternal(uri.AbsoluteUri); return; }
        loading.ShowLoading();
      };
      // Pop-ups never open inside the launcher; only absolute https targets go to the default
      // browser, and others are dropped.
      web.CoreWebView2.NewWindowRequested += delegate(object sender, CoreWebView2NewWindowRequestedEventArgs e) {
        e.Handled = true;
        Uri uri;
        if (Uri.TryCreate(e.Uri, UriKind.Absolute, out uri) && uri.Scheme == "https") OpenExternal(uri.AbsoluteUri);
      };
      web.CoreWebView2.NavigationCompleted += async delegate(object sender, CoreWebView2NavigationCompletedEventArgs e) {
        // Completions of cancelled or replaced navigations are ignored.
        if (!navigation.Finish(e.NavigationId)) return;
        if (e.IsSuccess) loading.Complete();
        else loading.ShowFailure("Não foi possível carregar a página. Confira sua conexão e tente novamente.");
        status.Text = e.IsSuccess ? "Online · v0.1.0" : "Sem conexão · tente Atualizar";
        if (smoke) {
          // The three-second wait gives page scripts time to create canvases before they are
          // measured.
          await System.Threading.Tasks.Task.Delay(3000);
          string title = await web.CoreWebView2.ExecuteScriptAsync("document.title");
          string canvas = await web.CoreWebView2.ExecuteScriptAsync("JSON.stringify(Array.from(document.querySelectorAll('canvas')).map(c=>({width:c.width,height:c.height})))");
          // ExecuteScriptAsync returns JSON-encoded results, so the title and canvas list are
          // spliced in as they are, producing one JSON object.
          File.WriteAllText(report, "{\"navigationSuccess\":" + e.IsSuccess.ToString().ToLowerInvariant() + ",\"title\":" + title + ",\"canvas\":" + canvas + ",\"runtime\":\"" + environment.BrowserVersionString + "\"}");
          Close();
        }
      };
      // With a third self-test argument, the game page loads instead of the library.
      Navigate(smoke && args.Length > 2 ? "jogos/banana-rush/" : "#biblioteca");
    } catch (Exception ex) {
      status.Text = "Não foi possível iniciar";
      loading.ShowFailure("Não foi possível iniciar o navegador integrado.");
      // In self-test, the exception message is written to the report in place of JSON, and the
      // form closes without showing a dialog.
      if (smoke) { File.WriteAllText(report, "ERROR: " + ex.Message); Close(); return; }
      var result = MessageBox.Show("O launcher precisa do Microsoft Edge WebView2 Runtime. Se já estiver instalado, tente abrir novamente.\n\nAbrir a página oficial da Microsoft?", "BelviLio", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
      if (result == DialogResult.Yes) OpenExternal("https://developer.microsoft.com/microsoft-edge/webview2/");
    }
  }

  [STAThread]
  public static void Main(string[] args) {
    Application.EnableVisualStyles();
    Application.SetCompatibleTextRenderingDefault(false);
    var application = new LauncherApplication();
    // The launcher form is handed to the application object before the message loop starts.
    application.ShowWindow(new Launcher(args));
    Application.Run(application);
  }
}
