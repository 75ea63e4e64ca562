/*
 * Turns a viewer name or short answer into MP3 speech in one of four fixed voices, reading a local
 * cache first and otherwise posting to an online text-to-speech endpoint. Names are normalized and
 * answers only validated, then GetSpeechAsync hashes voice, purpose and lowercased text into a
 * cache file name. A one-slot semaphore serializes lookups and requests, and new audio is
 * size-checked, cached, and the folder trimmed to 500 files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

/// <summary>Voz curta dos nomes com Fish Audio Free Tier, fila, timeout e cache local.</summary>
public sealed class NameVoiceService
{
  public const string FreeModel = "s2.1-pro-free";
  /// <summary>
  /// Only these character keys are accepted; any other character is rejected before the queue is
  /// entered.
  /// </summary>
  private static readonly Dictionary<string, string> Voices = new Dictionary<string, string>(){{"benson","e1c75d2ad02949b886200ddf601e50ea"},{"jake","041777812ecd4cd68c6550b95f937e84"},{"gumball","943655e592684ad9b0303c0e1e0110f4"},{"steven","02f22dfcf4894656b888a4808453888e"}};
  private readonly HttpClient client;
  private readonly Func<string> key;
  private readonly string cache;
  /// <summary>
  /// Capacity one keeps the cache check, HTTP call and pruning of different calls from overlapping.
  /// </summary>
  private readonly SemaphoreSlim gate=new SemaphoreSlim(1,1);
  public NameVoiceService(HttpMessageHandler handler=null,Func<string> credential=null,string cacheFolder=null)
  {
    System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
    // The key delegate runs per request, so a missing key file fails only when a network call is
    // needed.
    client=handler==null?new HttpClient():new HttpClient(handler); client.Timeout=TimeSpan.FromSeconds(10); key=credential??ReadKey;
    cache=cacheFolder??Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"BelviLio","FishAudio","names");
  }
  private static string ReadKey()
  {
    string file=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"BelviLio","FishAudio","names-key.bin");
    // DPAPI with CurrentUser scope means the file decrypts only under the Windows account that
    // wrote it.
    return Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(file),null,DataProtectionScope.CurrentUser)).Trim();
  }
  public static string NormalizeName(string value)
  {
    if(string.IsNullOrWhiteSpace(value)||value.Length>80) throw new ArgumentException("Nome inválido.");
    // Example: "@Ana<3 Silva" loses the leading @ and the angle bracket, giving "Ana3 Silva".
    string normalized=Regex.Replace(value.Normalize(NormalizationForm.FormKC).Trim().TrimStart('@'),@"[^\p{L}\p{M}\p{N}_. -]",string.Empty);
    normalized=Regex.Replace(normalized,@"\s+"," ").Trim();
    // At least one letter or digit is required, so a name such as "..." is rejected.
    if(normalized.Length==0||normalized.Length>48||!Regex.IsMatch(normalized,@"[\p{L}\p{N}]")) throw new ArgumentException("Nome inválido.");
    return normalized;
  }
  public Task<byte[]> GetAsync(string character,string input,CancellationToken cancellation)
  {
    return GetSpeechAsync(character,NormalizeName(input),"name",cancellation);
  }
  public Task<byte[]> GetAnswerAsync(string character,string input,CancellationToken cancellation)
  {
    // Control characters and angle brackets are refused here rather than stripped.
    if(string.IsNullOrWhiteSpace(input)||input.Length>180||Regex.IsMatch(input,@"[\p{Cc}<>]")) throw new ArgumentException("Resposta inválida.");
    return GetSpeechAsync(character,input.Trim(),"priority",cancellation);
  }
  private async Task<byte[]> GetSpeechAsync(string character,string text,string purpose,CancellationToken cancellation)
  {
    string voice; if(!Voices.TryGetValue(character??"",out voice)) throw new ArgumentException("Personagem inválido.");
    // Purpose is hashed so the same text as name and as answer gets separate files, while
    // lowercasing makes "Ana" and "ana" share one.
    string id; using(var sha=SHA256.Create()) id=BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(voice+"\n"+purpose+"\n"+text.ToLowerInvariant()))).Replace("-","").ToLowerInvariant();
    string file=Path.Combine(cache,id+".mp3");
    // Waits at most three seconds for the slot and then fails instead of queuing indefinitely.
    if(!await gate.WaitAsync(TimeSpan.FromSeconds(3),cancellation)) throw new TimeoutException("Fila de nomes ocupada.");
    try
    {
      cancellation.ThrowIfCancellationRequested();
      if(File.Exists(file))
      {
        byte[] cached=File.ReadAllBytes(file);
        // Cached files outside 1,000 to 500,000 bytes are ignored and replaced by a fresh request.
        if(cached.Length>=1000&&cached.Length<=500000) return cached;
      }
      string credential=key();
      if(string.IsNullOrWhiteSpace(credential)) throw new InvalidOperationException("Voz dos nomes não configurada.");
      using(var request=new HttpRequestMessage(HttpMethod.Post,"https://api.fish.audio/v1/tts"))
      {
        request.Headers.Authorization=new AuthenticationHeaderValue("Bearer",credential); request.Headers.Add("model",FreeModel);
        request.Content=new StringContent(new JavaScriptSerializer().Serialize(new{text=text,reference_id=voice,format="mp3",language="pt-BR",latency="balanced"}),Encoding.UTF8,"application/json");
        // ResponseHeadersRead allows status and content type to be checked before the body is
        // downloaded.
        using(HttpResponseMessage response=await client.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,cancellation))
        {
          if(!response.IsSuccessStatusCode) throw new InvalidOperationException("API gratuita indisponível ("+(int)response.StatusCode+").");
          if(response.Content.Headers.ContentType==null||!response.Content.Headers.ContentType.MediaType.StartsWith("audio/",StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Resposta de áudio inválida.");
          byte[] bytes=await response.Content.ReadAsByteArrayAsync();
          cancellation.ThrowIfCancellationRequested();
          if(bytes.Length<1000||bytes.Length>500000) throw new InvalidDataException("Áudio inválido.");
          Directory.CreateDirectory(cache); File.WriteAllBytes(file,bytes);
          FileInfo[] files=new DirectoryInfo(cache).GetFiles("*.mp3");
          // Sorting oldest first deletes the leading excess, keeping the 500 newest; with 503
          // files, indices 0 to 2 go, and any that cannot be deleted stay.
          if(files.Length>500){Array.Sort(files,delegate(FileInfo a,FileInfo b){return a.LastWriteTimeUtc.CompareTo(b.LastWriteTimeUtc);}); for(int index=0;index<files.Length-500;index++){try{files[index].Delete();}catch{}}}
          return bytes;
        }
      }
    }
    finally{gate.Release();}
  }
}
