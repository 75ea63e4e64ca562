/*
 * The App library's example program, doing the part of the live games' host that calls it:
 *   voice name|answer CHARACTER TEXT OUT.mp3  speaks a name or an answer through NameVoiceService;
 *   live GAME HANDLE [RULES.json]             feeds each JSON line of standard input to a
 *                                             LocalLiveSession and prints its rows and results.
 * FISH_AUDIO_URL sends the voice requests to another server, FISH_AUDIO_KEY is their key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using BelviLio.App;

public static class Example {
  public static int Main(string[] args) {
    if (args.Length == 5 && args[0] == "voice") return Voice(args[1] == "answer", args[2], args[3], args[4]);
    if ((args.Length == 3 || args.Length == 4) && args[0] == "live") return Live(args[1], args[2], args.Length == 4 ? args[3] : null);
    Console.Error.WriteLine("Uso: voice name|answer PERSONAGEM TEXTO SAIDA.mp3 | live JOGO ARROBA [REGRAS.json]");
    return 2;
  }

  // Sends the service's requests to the server named by FISH_AUDIO_URL, keeping path and query.
  sealed class Redirect : DelegatingHandler {
    readonly Uri server;

    public Redirect(string server) : base(new HttpClientHandler()) { this.server = new Uri(server); }

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellation) {
      request.RequestUri = new Uri(server, request.RequestUri.PathAndQuery);
      return base.SendAsync(request, cancellation);
    }
  }

  static int Voice(bool answer, string character, string text, string output) {
    string url = Environment.GetEnvironmentVariable("FISH_AUDIO_URL");
    var service = new NameVoiceService(string.IsNullOrEmpty(url) ? null : new Redirect(url), () => Environment.GetEnvironmentVariable("FISH_AUDIO_KEY"));
    try {
      byte[] audio = (answer ? service.GetAnswerAsync(character, text, CancellationToken.None) : service.GetAsync(character, text, CancellationToken.None)).GetAwaiter().GetResult();
      File.WriteAllBytes(output, audio);
      Console.WriteLine(output + ": " + audio.Length + " bytes");
      return 0;
    } catch (Exception ex) {
      Console.WriteLine(ex.Message);
      return 1;
    }
  }

  static int Live(string game, string handle, string rulesFile) {
    var json = new JavaScriptSerializer();
    LocalLiveSession session;
    try {
      object rules = rulesFile == null ? null : json.DeserializeObject(File.ReadAllText(rulesFile));
      session = new LocalLiveSession("example", "", handle, rules, row => Console.WriteLine(json.Serialize(row)), null, game);
    } catch (ArgumentException ex) {
      Console.WriteLine(ex.Message);
      return 1;
    }
    string line;
    while ((line = Console.ReadLine()) != null) {
      if (line.Trim().Length > 0) Console.WriteLine(json.Serialize(session.Apply((Dictionary<string, object>)json.DeserializeObject(line))));
    }
    Console.WriteLine(json.Serialize(session.Snapshot()));
    session.Stop();
    return 0;
  }
}
