/*
 * Stand-in for the Fish Audio text-to-speech endpoint that NameVoiceService calls, on 127.0.0.1:
 * POST /v1/tts with "Authorization: Bearer KEY", a "model" header and a JSON body whose text is
 * spoken. Speech comes from Debian's espeak-ng in Brazilian Portuguese, with a voice of its own for
 * each reference_id, and lame turns it into MP3. A missing or wrong key gets 401, a body without
 * text 400. Start: FISH_AUDIO_KEY=KEY mono FishAudio.exe [PORT] (8090 by default).
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Web.Script.Serialization;

public static class FishAudio {
  static readonly string[] Variants = { "m1", "f2", "m3", "f4", "m7", "f1" };

  public static void Main(string[] args) {
    string key = Environment.GetEnvironmentVariable("FISH_AUDIO_KEY");
    string prefix = "http://127.0.0.1:" + (args.Length > 0 ? args[0] : "8090") + "/";
    var listener = new HttpListener();
    listener.Prefixes.Add(prefix);
    listener.Start();
    Console.WriteLine("Fish Audio stand-in: " + prefix);
    while (true) {
      var context = listener.GetContext();
      try { Answer(context, key); } catch (Exception ex) { Console.WriteLine(ex.Message); context.Response.StatusCode = 500; }
      Console.WriteLine(context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath + " model=" + context.Request.Headers["model"] + " -> " + context.Response.StatusCode);
      context.Response.Close();
    }
  }

  static void Answer(HttpListenerContext context, string key) {
    var request = context.Request;
    var response = context.Response;
    if (request.HttpMethod != "POST" || request.Url.AbsolutePath != "/v1/tts") { response.StatusCode = 404; return; }
    if (string.IsNullOrEmpty(key) || request.Headers["Authorization"] != "Bearer " + key) { response.StatusCode = 401; return; }
    Dictionary<string, object> body;
    using (var reader = new StreamReader(request.InputStream)) {
      try { body = new JavaScriptSerializer().DeserializeObject(reader.ReadToEnd()) as Dictionary<string, object>; } catch (ArgumentException) { body = null; }
    }
    object text, voice;
    if (body == null || !body.TryGetValue("text", out text) || string.IsNullOrWhiteSpace(text as string)) { response.StatusCode = 400; return; }
    body.TryGetValue("reference_id", out voice);
    int hash = 0;
    foreach (char c in Convert.ToString(voice)) hash = (hash * 31 + c) & 0xffffff;
    string wav = Path.GetTempFileName(), mp3 = Path.GetTempFileName();
    try {
      Run("espeak-ng", "--stdin -v pt-br+" + Variants[hash % Variants.Length] + " -p " + (20 + hash % 60) + " -w " + wav, (string)text);
      Run("lame", "--quiet " + wav + " " + mp3, null);
      byte[] audio = File.ReadAllBytes(mp3);
      response.ContentType = "audio/mpeg";
      response.OutputStream.Write(audio, 0, audio.Length);
    } finally {
      File.Delete(wav);
      File.Delete(mp3);
    }
  }

  static void Run(string program, string arguments, string input) {
    var start = new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardInput = true };
    using (var process = Process.Start(start)) {
      if (input != null) process.StandardInput.Write(input);
      process.StandardInput.Close();
      process.WaitForExit();
      if (process.ExitCode != 0) throw new InvalidOperationException(program + " failed (" + process.ExitCode + ").");
    }
  }
}
