/*
 * Stand-in for Microsoft.Web.WebView2 (the WinForms control and its Core), which needs the Edge
 * WebView2 Runtime that this machine lacks. It holds only the members the launcher calls: a
 * navigation raises NavigationStarting, loads the address with an HTTP GET and raises
 * NavigationCompleted; no page scripts run. WEBVIEW2_STANDIN_SERVER, when set, sends every load to
 * that server, keeping path and query. The control paints the address it shows and how it loaded.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core {
  public sealed class CoreWebView2Environment {
    /// <summary>
    /// This stub always returns a fixed text, while WebView2 reports the version of the runtime
    /// that is installed.
    /// </summary>
    public string BrowserVersionString { get { return "WebView2 stand-in 1.0"; } }

    public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder, object options) {
      return Task.Run(delegate {
        Directory.CreateDirectory(userDataFolder);
        return new CoreWebView2Environment();
      });
    }
  }

  public sealed class CoreWebView2Settings {
    public bool AreHostObjectsAllowed { get; set; }
    public bool IsWebMessageEnabled { get; set; }
  }

  public enum CoreWebView2PermissionState { Default, Allow, Deny }

  public sealed class CoreWebView2PermissionRequestedEventArgs : EventArgs {
    public CoreWebView2PermissionState State { get; set; }
  }

  public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs {
    public string Uri { get; set; }
    public bool Handled { get; set; }
  }

  public sealed class CoreWebView2NavigationStartingEventArgs : EventArgs {
    public string Uri { get; internal set; }
    public ulong NavigationId { get; internal set; }
    public bool Cancel { get; set; }
  }

  public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs {
    public ulong NavigationId { get; internal set; }
    public bool IsSuccess { get; internal set; }
  }

  public sealed class CoreWebView2 {
    static readonly HttpClient client = new HttpClient();
    readonly Control view;
    ulong lastId;
    internal string Shown;

    internal CoreWebView2(Control view) { this.view = view; }

    public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
    public string Source { get; private set; }
    // Only a page raises these, and the stand-in loads none.
#pragma warning disable 67
    public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
#pragma warning restore 67
    public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

    public async void Navigate(string uri) {
      var starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri, NavigationId = ++lastId };
      if (NavigationStarting != null) NavigationStarting(this, starting);
      bool ok = false;
      if (!starting.Cancel) {
        Source = uri;
        Show("Carregando " + uri);
        try {
          var target = new Uri(uri);
          string server = Environment.GetEnvironmentVariable("WEBVIEW2_STANDIN_SERVER");
          if (!string.IsNullOrEmpty(server)) target = new Uri(new Uri(server), target.PathAndQuery);
          using (var response = await client.GetAsync(target)) ok = response.IsSuccessStatusCode;
        } catch (Exception) { }
        Show((ok ? "Carregada " : "Falhou ") + uri);
      } else {
        await Task.Yield();
      }
      if (NavigationCompleted != null) NavigationCompleted(this, new CoreWebView2NavigationCompletedEventArgs { NavigationId = starting.NavigationId, IsSuccess = ok });
    }

    /// <summary>
    /// The script is never run here: every call returns the JSON text null, while WebView2 runs the
    /// script in the page and returns its result as JSON.
    /// </summary>
    public Task<string> ExecuteScriptAsync(string javaScript) {
      return Task.FromResult("null");
    }

    void Show(string text) {
      Shown = text;
      view.Invalidate();
    }
  }
}

namespace Microsoft.Web.WebView2.WinForms {
  public class WebView2 : Control {
    public CoreWebView2 CoreWebView2 { get; private set; }

    public Color DefaultBackgroundColor {
      get { return BackColor; }
      set { BackColor = value; }
    }

    /// <summary>
    /// This stub ignores the environment argument, unlike WebView2, which starts its browser
    /// process from it, and the core exists as soon as the call returns.
    /// </summary>
    public Task EnsureCoreWebView2Async(CoreWebView2Environment environment) {
      if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this);
      return Task.FromResult(0);
    }

    public void Reload() {
      if (CoreWebView2.Source != null) CoreWebView2.Navigate(CoreWebView2.Source);
    }

    protected override void OnPaint(PaintEventArgs e) {
      base.OnPaint(e);
      if (CoreWebView2 != null && CoreWebView2.Shown != null) TextRenderer.DrawText(e.Graphics, CoreWebView2.Shown, Font, new Point(12, 12), Color.Silver);
    }
  }
}
