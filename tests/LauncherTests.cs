// The launcher as Main starts it, on the WebView2 stand-in pointed at a page server of the test's.
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Xunit;

public class LauncherTests {
  /// <summary>
  /// The loading overlay holds a single button, the retry, and the test reads whether it is
  /// visible.
  /// </summary>
  static bool RetryShown(LauncherRun run) {
    return run.Do(() => LauncherRun.All(run.Loading).OfType<Button>().Single().Visible);
  }

  /// <summary>
  /// The hash fragment never reaches the server, so the library's address is requested as "/". When
  /// only "/nada/" is served, "/" gets 404 and the status reports no connection.
  /// </summary>
  [Theory]
  [InlineData("/", "Online · v0.1.0")]
  [InlineData("/nada/", "Sem conexão · tente Atualizar")]
  public void StartOpensTheLibraryAndShowsWhetherItLoaded(string page, string status) {
    using (var server = new PageServer(page))
    using (var run = new LauncherRun(server)) {
      Assert.Equal("BelviLio", run.Do(() => run.Form.Text));
      run.Until(() => run.Status == status);
      Assert.Equal("https://belvilio.example/#biblioteca", run.Do(() => run.Web.CoreWebView2.Source));
      Assert.Equal(1, server.Count("/"));
    }
  }

  [Fact]
  public void ToolbarNavigatesAndTogglesFullScreen() {
    using (var server = new PageServer("/"))
    using (var run = new LauncherRun(server)) {
      // Toolbar buttons do nothing until the core exists, so the test waits for it first.
      run.Until(() => run.Ready);
      run.Click("Loja");
      // The stub sets Source before its first await, so the address can be checked right after the
      // click.
      Assert.Equal("https://belvilio.example/#loja", run.Do(() => run.Web.CoreWebView2.Source));
      run.Click("Jogar");
      // The game page is a real path and not a fragment, so the server's count shows that the
      // request was made.
      run.Until(() => server.Count("/jogos/banana-rush/") == 1);
      run.Click("Tela cheia");
      Assert.Equal(FormBorderStyle.None, run.Do(() => run.Form.FormBorderStyle));
      run.Click("Tela cheia");
      Assert.Equal(FormBorderStyle.Sizable, run.Do(() => run.Form.FormBorderStyle));
    }
  }

  /// <summary>
  /// The launcher's own handler runs first and sets Cancel, so the test's handler sees both
  /// navigations already cancelled. Their completions still arrive, but the status, the overlay and
  /// the server's single startup request stay as they were.
  /// </summary>
  [Fact]
  public void GuardCancelsAndTheCancelledCompletionsChangeNothing() {
    using (var server = new PageServer("/"))
    using (var run = new LauncherRun(server)) {
      run.Until(() => run.Status == "Online · v0.1.0");
      var cancelled = new System.Collections.Generic.List<string>();
      int completed = 0;
      run.Do(() => {
        run.Web.CoreWebView2.NavigationStarting += (s, e) => { if (e.Cancel) cancelled.Add(e.Uri); };
        run.Web.CoreWebView2.NavigationCompleted += (s, e) => completed++;
        run.Web.CoreWebView2.Navigate("http://belvilio.example/");
        run.Web.CoreWebView2.Navigate("https://outro.example/");
      });
      run.Until(() => completed == 2);
      Assert.Equal(new[] { "http://belvilio.example/", "https://outro.example/" }, cancelled);
      Assert.Equal("Online · v0.1.0", run.Status);
      Assert.False(run.Do(() => run.Loading.Visible));
      Assert.Single(server.Requests);
    }
  }

  [Fact]
  public void OverlayCoversTheLoadAndRetriesAFailure() {
    using (var server = new PageServer("/")) {
      // Holding replies keeps the first load pending, so the overlay shows without its retry
      // button.
      server.Open.Reset();
      using (var run = new LauncherRun(server)) {
        run.Until(() => server.Count("/") == 1);
        Assert.True(run.Do(() => run.Loading.Visible));
        Assert.False(RetryShown(run));
        server.Open.Set();
        run.Until(() => !run.Loading.Visible);
        // The game page is not served yet, so it fails with 404 and the overlay shows the retry
        // button.
        run.Click("Jogar");
        run.Until(() => RetryShown(run));
        server.Pages.Add("/jogos/banana-rush/");
        // Retry reloads the same address once the page exists, which makes two requests for it in
        // all.
        run.Click("Tentar novamente");
        run.Until(() => !run.Loading.Visible);
        Assert.Equal(2, server.Count("/jogos/banana-rush/"));
        Assert.Equal("Online · v0.1.0", run.Status);
      }
    }
  }

  /// <summary>
  /// A third argument of "jogo" starts on the game page. The stub gives null for both scripts and
  /// its fixed version string, and the launcher's three-second wait happens before the report is
  /// written.
  /// </summary>
  [Fact]
  public void SelfTestWritesItsReportAndCloses() {
    string report = Path.GetTempFileName(), data = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    using (var server = new PageServer("/jogos/banana-rush/")) {
      Assert.True(LauncherRun.Program(server, data, "--self-test", report, "jogo"));
      Assert.True(Directory.Exists(Path.Combine(data, "BelviLio", "SmokeProfile")));
      Assert.Equal("{\"navigationSuccess\":true,\"title\":null,\"canvas\":null,\"runtime\":\"WebView2 stand-in 1.0\"}", File.ReadAllText(report));
    }
  }

  [Fact]
  public void SelfTestReportsAFailingStart() {
    string report = Path.GetTempFileName(), data = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    Directory.CreateDirectory(data);
    // A file named BelviLio stands where the profile folder must go, so creating the folder fails
    // and the catch in Start writes the ERROR report.
    File.WriteAllText(Path.Combine(data, "BelviLio"), "");
    using (var server = new PageServer("/")) {
      Assert.True(LauncherRun.Program(server, data, "--self-test", report));
      Assert.StartsWith("ERROR: ", File.ReadAllText(report));
    }
  }

  [Fact]
  public void MessageLoopEndsWhenTheLastWindowCloses() {
    Form first = null, second = null;
    var loop = Ui.Start(() => {
      var application = new LauncherApplication();
      application.ShowWindow(first = new Form());
      application.ShowWindow(second = new Form());
      Application.Run(application);
    });
    LauncherRun.Wait(() => second != null && second.IsHandleCreated);
    first.Invoke(new Action(first.Close));
    Assert.False(loop.Wait(500));
    second.Invoke(new Action(second.Close));
    Assert.True(loop.Wait(5000));
  }

  [Fact]
  public void NavigationStateFinishesAndCancelsOnlyTheCurrentId() {
    var state = new LauncherNavigationState();
    Assert.False(state.Finish(0));
    state.Begin(0);
    Assert.False(state.Finish(0));
    state.Begin(3);
    Assert.False(state.Finish(2));
    Assert.False(state.Cancel(2));
    Assert.True(state.Cancel(3));
    Assert.False(state.Finish(3));
    state.Begin(4);
    Assert.True(state.CancelActive());
    Assert.False(state.CancelActive());
  }

  [Fact]
  public void LoadingPanelLaysOutANarrowWidth() {
    // The panel is built on the STA UI thread; GetResult rethrows a failed assertion here.
    Ui.Start(() => LaysOutANarrowWidth()).GetAwaiter().GetResult();
  }

  /// <summary>
  /// At 300 px wide, the content is 272 px with 14 px on each side (14 + 272 + 14 = 300), the
  /// progress bar is 222 px, and the button sits 36 px from the content's left.
  /// </summary>
  static void LaysOutANarrowWidth() {
    using (var panel = new LauncherLoadingPanel("BelviLio", null)) {
      panel.Size = new System.Drawing.Size(300, 400);
      var content = panel.Controls[0];
      Assert.Equal(272, content.Width);
      Assert.Equal(14, content.Left);
      Assert.Equal(222, content.Controls.OfType<ProgressBar>().Single().Width);
      Assert.Equal(36, content.Controls.OfType<Button>().Single().Left);
    }
  }
}
