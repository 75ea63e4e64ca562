// NameVoiceService with a handler of the tests' own in place of the network.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

/// <summary>
/// Exercises NameVoiceService against a fake HTTP handler that records each request and body and
/// answers with a settable status, content type and byte count. Each test builds a service from
/// that shared handler, a key supplier and a random temporary cache folder. Tests count the
/// recorded requests to tell cache hits from network calls. The handler's Hold task lets one call
/// stay in flight.
/// </summary>
public class NameVoiceServiceTests {
  sealed class FakeTts : HttpMessageHandler {
    /// <summary>
    /// Tests change these fields between calls, and each change applies only to later SendAsync
    /// calls.
    /// </summary>
    public readonly List<HttpRequestMessage> Requests = new List<HttpRequestMessage>();
    public readonly List<string> Bodies = new List<string>();
    public HttpStatusCode Status = HttpStatusCode.OK;
    public string Type = "audio/mpeg";
    public int Size = 2000;
    public Task Hold = Task.FromResult(0);

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellation) {
      Requests.Add(request);
      // The body is read before awaiting Hold, so a held request is already recorded.
      Bodies.Add(await request.Content.ReadAsStringAsync());
      // Hold starts as a finished task, so responses return at once unless a test swaps in an
      // unfinished one.
      await Hold;
      // These are zero-filled bytes, and only their count matters: 2000 is accepted while 500001
      // is refused.
      var content = new ByteArrayContent(new byte[Size]);
      content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(Type);
      return new HttpResponseMessage(Status) { Content = content };
    }
  }

  readonly FakeTts tts = new FakeTts();
  /// <summary>
  /// xUnit makes a new instance per test, so each test starts with a folder that does not exist
  /// yet.
  /// </summary>
  readonly string cache = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

  /// <summary>
  /// A blank key is refused before any request (see MissingKeyIsRefused).
  /// </summary>
  NameVoiceService Service(string key = "chave") {
    return new NameVoiceService(tts, () => key, cache);
  }

  [Fact]
  public async Task NameIsNormalizedSpokenAndCached() {
    var service = Service();
    // "@Ana<3 Silva" becomes "Ana3 Silva": '@' and '<' are dropped and the digit is kept.
    Assert.Equal(2000, (await service.GetAsync("benson", "@Ana<3 Silva", CancellationToken.None)).Length);
    var request = tts.Requests.Single();
    Assert.Equal("Bearer chave", request.Headers.Authorization.ToString());
    Assert.Equal(NameVoiceService.FreeModel, request.Headers.GetValues("model").Single());
    Assert.Contains("\"text\":\"Ana3 Silva\",\"reference_id\":\"e1c75d2ad02949b886200ddf601e50ea\"", tts.Bodies[0]);
    Assert.Single(Directory.GetFiles(cache, "*.mp3"));
    // Asking again with the already-normalized form hits the cache, so only one request is
    // recorded.
    await service.GetAsync("benson", "Ana3 Silva", CancellationToken.None);
    Assert.Single(tts.Requests);
  }

  [Fact]
  public async Task AnswerIsValidatedNotNormalized() {
    await Service().GetAnswerAsync("jake", " Sim, @Ana! ", CancellationToken.None);
    // The answer is trimmed, but its punctuation and '@' reach the server unchanged.
    Assert.Contains("\"text\":\"Sim, @Ana!\"", tts.Bodies.Single());
  }

  [Fact]
  public void NormalizeNameKeepsLettersDigitsAndRefusesTheRest() {
    Assert.Equal("Ana3 Silva", NameVoiceService.NormalizeName("@Ana<3 Silva"));
    Assert.Equal("Bia Souza", NameVoiceService.NormalizeName("  Bia \t  Souza "));
    Assert.Throws<ArgumentException>(() => NameVoiceService.NormalizeName(new string('a', 81)));
    Assert.Throws<ArgumentException>(() => NameVoiceService.NormalizeName(new string('a', 49)));
    // A name that is empty after symbols are dropped is refused, like a blank one.
    Assert.Throws<ArgumentException>(() => NameVoiceService.NormalizeName("..."));
    Assert.Throws<ArgumentException>(() => NameVoiceService.NormalizeName(" "));
  }

  [Fact]
  public async Task UnknownCharacterAndInvalidAnswersAreRefusedWithoutARequest() {
    var service = Service();
    Assert.Equal("Personagem inválido.", (await Assert.ThrowsAsync<ArgumentException>(() => service.GetAsync("bob", "Ana", CancellationToken.None))).Message);
    // The refused answers are an empty one, one of 181 characters, one with an angle bracket and
    // one with a control character.
    foreach (var answer in new[] { "", new string('a', 181), "a <b>", "a\u0007b" })
      await Assert.ThrowsAsync<ArgumentException>(() => service.GetAnswerAsync("jake", answer, CancellationToken.None));
    Assert.Empty(tts.Requests);
  }

  [Fact]
  public async Task CacheSharesCaseKeepsNameAndAnswerApartAndChecksSizes() {
    var service = Service();
    await service.GetAsync("gumball", "Ana", CancellationToken.None);
    // Names differing only in case share one cache entry.
    await service.GetAsync("gumball", "ana", CancellationToken.None);
    Assert.Single(tts.Requests);
    await service.GetAnswerAsync("gumball", "Ana", CancellationToken.None);
    // The same text sent as an answer needs its own request, so name and answer entries never
    // collide.
    Assert.Equal(2, tts.Requests.Count);
    // Cached files shrunk to 999 bytes are no longer served, which forces a third request.
    foreach (var file in Directory.GetFiles(cache)) File.WriteAllBytes(file, new byte[999]);
    await service.GetAsync("gumball", "Ana", CancellationToken.None);
    Assert.Equal(3, tts.Requests.Count);
  }

  [Fact]
  public async Task BadAnswersFromTheServerAreRefusedAndNotCached() {
    var service = Service();
    tts.Status = (HttpStatusCode)429;
    // A 429 status surfaces as InvalidOperationException with the code in its message.
    Assert.Equal("API gratuita indisponível (429).", (await Assert.ThrowsAsync<InvalidOperationException>(() => service.GetAsync("steven", "Ana", CancellationToken.None))).Message);
    tts.Status = HttpStatusCode.OK;
    tts.Type = "text/html";
    await Assert.ThrowsAsync<InvalidDataException>(() => service.GetAsync("steven", "Ana", CancellationToken.None));
    tts.Type = "audio/mpeg";
    tts.Size = 500001;
    await Assert.ThrowsAsync<InvalidDataException>(() => service.GetAsync("steven", "Ana", CancellationToken.None));
    // None of the three failed responses created the cache folder.
    Assert.False(Directory.Exists(cache));
  }

  [Fact]
  public async Task MissingKeyIsRefused() {
    await Assert.ThrowsAsync<InvalidOperationException>(() => Service(" ").GetAsync("benson", "Ana", CancellationToken.None));
    Assert.Empty(tts.Requests);
  }

  [Fact]
  public async Task BusySlotIsWaitedForThreeSeconds() {
    var release = new TaskCompletionSource<bool>();
    tts.Hold = release.Task;
    var service = Service();
    var first = service.GetAsync("benson", "Ana", CancellationToken.None);
    var started = DateTime.UtcNow;
    // The first call is still held in the handler, so this call waits about three seconds and then
    // times out; the upper bound of 10 allows for scheduling delay.
    await Assert.ThrowsAsync<TimeoutException>(() => service.GetAsync("benson", "Bia", CancellationToken.None));
    Assert.InRange((DateTime.UtcNow - started).TotalSeconds, 2.9, 10);
    // Releasing the handler lets the first call finish, so the test leaves nothing pending.
    release.SetResult(true);
    await first;
  }

  [Fact]
  public async Task FolderIsTrimmedToTheNewest500() {
    Directory.CreateDirectory(cache);
    // There are 502 files with write times one second apart, so old0 is the oldest. The new
    // recording makes 503 files, and trimming to 500 removes old0, old1 and old2.
    for (int i = 0; i < 502; i++) {
      string file = Path.Combine(cache, "old" + i + ".mp3");
      File.WriteAllBytes(file, new byte[1]);
      File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddHours(-1).AddSeconds(i));
    }
    await Service().GetAsync("benson", "Ana", CancellationToken.None);
    var left = Directory.GetFiles(cache).Select(Path.GetFileName).ToList();
    Assert.Equal(500, left.Count);
    Assert.DoesNotContain("old0.mp3", left);
    Assert.DoesNotContain("old2.mp3", left);
    Assert.Contains("old3.mp3", left);
  }
}
