// Test helpers: a page server on 127.0.0.1 for the WebView2 stand-in, the launcher started by its
// own Main on the one UI thread that Mono's Windows Forms serves, and the launcher program run whole.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Answers 200 for paths listed in Pages and 404 for any other, on a port of its own; a test can
/// add to Pages while it runs, and can hold every reply by resetting Open.
/// </summary>
sealed class PageServer : IDisposable {
  readonly HttpListener listener = new HttpListener();
  public readonly HashSet<string> Pages;
  public readonly List<string> Requests = new List<string>();
  /// <summary>
  /// Starts set, so replies go out at once until a test calls Reset.
  /// </summary>
  public readonly ManualResetEventSlim Open = new ManualResetEventSlim(true);
  public readonly string Url;

  public PageServer(params string[] pages) {
    Pages = new HashSet<string>(pages);
    // Binding port 0 on loopback lets the system pick a free port; the probe is stopped so that
    // HttpListener can claim that port.
    var probe = new TcpListener(IPAddress.Loopback, 0);
    probe.Start();
    Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
    probe.Stop();
    listener.Prefixes.Add(Url);
    listener.Start();
    new Thread(Serve) { IsBackground = true }.Start();
  }

  /// <summary>
  /// Runs on a background thread until Dispose closes the listener, which makes GetContext throw
  /// and ends the loop through the empty catch.
  /// </summary>
  void Serve() {
    try {
      while (true) {
        var context = listener.GetContext();
        lock (Requests) Requests.Add(context.Request.Url.AbsolutePath);
        // The path is recorded before this wait, so Count sees a request whose reply is still
        // held.
        Open.Wait();
        context.Response.StatusCode = Pages.Contains(context.Request.Url.AbsolutePath) ? 200 : 404;
        context.Response.Close();
      }
    } catch (Exception) { }
  }

  public int Count(string path) {
    lock (Requests) return Requests.Count(r => r == path);
  }

  /// <summary>
  /// Open is set first so that a reply held by a test is released before the listener closes.
  /// </summary>
  public void Dispose() { Open.Set(); listener.Close(); }
}

/// <summary>
/// One STA background thread runs queued actions one at a time, in order. An action that runs a
/// message loop, such as Launcher.Main, keeps every later action waiting until its loop ends.
/// </summary>
static class Ui {
  static readonly BlockingCollection<Action> work = new BlockingCollection<Action>();

  static Ui() {
    var thread = new Thread(() => { foreach (var action in work.GetConsumingEnumerable()) action(); }) { IsBackground = true };
    thread.SetApartmentState(ApartmentState.STA);
    thread.Start();
  }

  /// <summary>
  /// The task completes when the action returns, or faults with the exception it threw.
  /// </summary>
  public static Task Start(Action action) {
    var done = new TaskCompletionSource<bool>();
    work.Add(() => { try { action(); done.SetResult(true); } catch (Exception e) { done.SetException(e); } });
    return done.Task;
  }
}

sealed class LauncherRun : IDisposable {
  public readonly Task Main;
  public readonly Launcher Form;

  /// <summary>
  /// The variable is set in this process because the WebView2 stub in the same process reads it on
  /// each navigation.
  /// </summary>
  public LauncherRun(PageServer server, params string[] args) {
    Environment.SetEnvironmentVariable("WEBVIEW2_STANDIN_SERVER", server.Url);
    Main = Ui.Start(() => Launcher.Main(args));
    // Stops waiting once a Launcher has a window handle, or once Main ended without one; in that
    // case Form is null.
    Wait(() => Application.OpenForms.OfType<Launcher>().Any(f => f.IsHandleCreated) || Main.IsCompleted);
    Form = Application.OpenForms.OfType<Launcher>().FirstOrDefault();
  }

  // Runs the launcher program itself in a process of its own and says whether it ended by itself.
  public static bool Program(PageServer server, string dataHome, params string[] args) {
    // Arguments are joined with single spaces and not quoted, so none of them may contain a space.
    var start = new ProcessStartInfo("mono", "\"" + new Uri(typeof(Launcher).Assembly.CodeBase).LocalPath + "\" " + string.Join(" ", args)) { UseShellExecute = false };
    start.EnvironmentVariables["WEBVIEW2_STANDIN_SERVER"] = server.Url;
    // Mono takes the local application data folder from XDG_DATA_HOME, so the tests use it to put
    // the launcher's profile under dataHome.
    if (dataHome != null) start.EnvironmentVariables["XDG_DATA_HOME"] = dataHome;
    using (var process = Process.Start(start)) {
      // Twenty seconds are allowed; a process still running then is killed and counted as not
      // having ended by itself.
      if (process.WaitForExit(20000)) return true;
      process.Kill();
      return false;
    }
  }

  /// <summary>
  /// Polls up to 300 times, 50 ms apart (about 15 seconds), then asserts once more, so a condition
  /// that turns true at the last moment still passes.
  /// </summary>
  public static void Wait(Func<bool> condition) {
    for (int i = 0; i < 300 && !condition(); i++) Thread.Sleep(50);
    Assert.True(condition());
  }

  /// <summary>
  /// Invoke runs the function on the form's UI thread and blocks the test until it returns.
  /// </summary>
  public T Do<T>(Func<T> action) { return (T)Form.Invoke(action); }
  public void Do(Action action) { Form.Invoke(action); }
  public void Until(Func<bool> condition) { Wait(() => Do(condition)); }

  public WebView2 Web { get { return Form.Controls.OfType<WebView2>().Single(); } }
  public LauncherLoadingPanel Loading { get { return Form.Controls.OfType<LauncherLoadingPanel>().Single(); } }
  /// <summary>
  /// Reads the text of the toolbar's only Label, which the launcher uses for its status.
  /// </summary>
  public string Status { get { return Do(() => Form.Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<Label>().Single().Text); } }
  public bool Ready { get { return Do(() => Web.CoreWebView2 != null); } }

  public void Click(string text) {
    Do(() => All(Form).OfType<Button>().First(b => b.Text == text).PerformClick());
  }

  /// <summary>
  /// Walks the tree depth-first, each control before its children, so buttons nested inside panels
  /// are found too.
  /// </summary>
  public static IEnumerable<Control> All(Control parent) {
    return parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));
  }

  /// <summary>
  /// A form still open is closed on its own thread; Main must then return within ten seconds, since
  /// closing the last window ends the message loop.
  /// </summary>
  public void Dispose() {
    if (!Main.IsCompleted) Do(() => Form.Close());
    Assert.True(Main.Wait(10000));
  }
}
