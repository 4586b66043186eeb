/*
 * Stand-in for a Philips Android TV, a device that can't be had here. A small HTTP server on
 * this machine (plain HTTP on httpPort, HTTPS with a self-signed certificate on httpsPort) that
 * keeps a TV's state and answers the REST paths the driver's client uses. Every reply comes from
 * the state that earlier requests set. A TV whose country needs pairing shows a PIN on pair/request
 * (printed and kept in Pin) and, once pair/grant takes it, answers only digest-authenticated
 * requests made with the paired credentials.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;

namespace TVStandIn
{
  public class TvDevice : IDisposable
  {
    public const string cRealm = "XTV";
    public const string cTuner = "org.droidtv.playtv";

    /// <summary>Seconds a notifychange request waits for a change before it answers empty.</summary>
    public int NotifySeconds = 20;
    public Action<string> onConsole = Console.WriteLine;

    public string Power { get; private set; } = "On";
    public int Volume { get; private set; } = 20;
    public int MinVolume { get; } = 0;
    public int MaxVolume { get; } = 60;
    public bool Muted { get; private set; }
    public string Package { get; private set; } = cTuner;
    public string Uri { get; private set; } = "content://android.media.tv/channel";
    public int Channel { get; private set; } = 1;
    public string LastKey { get; private set; } = string.Empty;
    public string Pin { get; private set; }
    public string PairedUser { get; private set; }
    /// <summary>
    /// A fixed address that no network interface here carries, while a real TV reports its own
    /// hardware address; nothing listens for magic packets, so a wake sent to it leaves Power
    /// unchanged.
    /// </summary>
    public string Mac { get; } = "02:00:00:7e:01:01";

    private readonly IPAddress address;
    private readonly int httpPort, httpsPort;
    private readonly string country;
    private readonly Dictionary<string, string> apps = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    private readonly object padlock = new object();
    private readonly string nonce = Guid.NewGuid().ToString("N");
    private string pairedKey, pendingUser, pendingKey;
    private WebApplication web;

    public TvDevice(string address, int httpPort = 1925, int httpsPort = 1926, string country = "AU",
      string apps = "Netflix=com.netflix.ninja,YouTube=com.google.android.youtube.tv")
    {
      this.address = IPAddress.Parse(address);
      this.httpPort = httpPort;
      this.httpsPort = httpsPort;
      this.country = country;
      foreach (var pair in (apps ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries))
      {
        var parts = pair.Split('=', 2);
        if (parts.Length == 2) this.apps[parts[0].Trim()] = parts[1].Trim();
      }
    }

    public bool needsPairing { get { return country == "AU"; } }

    public void Start()
    {
      var builder = WebApplication.CreateBuilder(new WebApplicationOptions());
      builder.Logging.ClearProviders();
      var certificate = selfSigned();
      builder.WebHost.ConfigureKestrel(k =>
      {
        k.Listen(address, httpPort);
        k.Listen(address, httpsPort, l => l.UseHttps(certificate));
      });
      web = builder.Build();
      web.Run(handle);
      web.StartAsync().GetAwaiter().GetResult();
      onConsole?.Invoke($"TV stand-in on http://{address}:{httpPort} and https://{address}:{httpsPort}, country {country}");
    }

    static X509Certificate2 selfSigned()
    {
      using (var rsa = RSA.Create(2048))
      {
        var request = new CertificateRequest("CN=tv-stand-in", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using (var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1)))
          return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
      }
    }

    async Task handle(HttpContext context)
    {
      var path = Regex.Replace(context.Request.Path.Value ?? string.Empty, "^/[0-9]+/", string.Empty);
      var body = await new StreamReader(context.Request.Body).ReadToEndAsync();
      JToken request = null;
      try { if (body.Trim() != string.Empty) request = JToken.Parse(body); } catch (Exception) { }

      int status;
      JToken reply;
      if (path == "notifychange" && authorized(context, pairedUser(), pairedKey))
      {
        status = 200;
        reply = await notify(request as JObject);
      }
      else
        lock (padlock) reply = answer(context, context.Request.Method, path, request as JObject, out status);

      context.Response.StatusCode = status;
      if (status == 401)
        context.Response.Headers["WWW-Authenticate"] = $"Digest realm=\"{cRealm}\", nonce=\"{nonce}\", algorithm=MD5, qop=\"auth\"";
      if (reply != null)
      {
        context.Response.ContentType = "application/json";
        await context.Response.WriteAsync(reply.ToString(Newtonsoft.Json.Formatting.None));
      }
    }

    string pairedUser() { lock (padlock) return PairedUser; }

    JToken answer(HttpContext context, string method, string path, JObject request, out int status)
    {
      status = 200;
      // The name, model and empty serial number are fixed text, while a real TV reports its own.
      if (path == "system")
        return new JObject
        {
          ["name"] = "Philips TV stand-in", ["model"] = "STANDIN-55", ["serialnumber"] = string.Empty,
          ["featuring"] = new JObject { ["jsonfeaturelist"] = new JObject { ["countryCode"] = country, ["secured"] = needsPairing ? "true" : "false" } },
          ["featuringDigest"] = "notifychange"
        };
      if (path == "pair/request" && method == "POST")
      {
        pendingUser = (string)request?.SelectToken("device.device_name") ?? string.Empty;
        pendingKey = Guid.NewGuid().ToString("N");
        Pin = RandomNumberGenerator.GetInt32(10000).ToString("D4");
        onConsole?.Invoke("TV shows PIN " + Pin);
        return new JObject { ["error_id"] = "SUCCESS", ["auth_key"] = pendingKey, ["timestamp"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), ["timeout"] = 60 };
      }
      if (path == "pair/grant" && method == "POST")
      {
        if (pendingKey == null || !authorized(context, pendingUser, pendingKey)) { status = 401; return null; }
        if ((string)request?["pin"] != Pin) return new JObject { ["error_id"] = "INVALID_PIN" };
        PairedUser = pendingUser;
        pairedKey = pendingKey;
        Pin = pendingKey = null;
        onConsole?.Invoke("TV paired with " + PairedUser);
        return new JObject { ["error_id"] = "SUCCESS" };
      }
      if (!authorized(context, PairedUser, pairedKey)) { status = 401; return null; }

      switch (method + " " + path)
      {
        case "GET powerstate/powerstate": return powerState();
        case "POST powerstate/powerstate":
          var wanted = (string)request?["status"];
          if (wanted != "On" && wanted != "Standby") { status = 400; return null; }
          change(() => Power = wanted);
          return null;
        case "GET audio/volume": return volume();
        case "POST audio/volume":
          if (request?["level"] != null) change(() => Volume = Math.Max(MinVolume, Math.Min(MaxVolume, (int)request["level"])));
          if (request?["muted"] != null) change(() => Muted = (bool)request["muted"]);
          return null;
        case "GET activities/current": return current();
        case "POST activities/launch":
          var uri = (string)request?["uri"];
          var activity = (string)request?["ACTIVITY_NAME"];
          if (uri != null && uri.StartsWith("content://android.media.tv/", StringComparison.Ordinal)) change(() => { Package = cTuner; Uri = uri; });
          else if (activity != null && apps.ContainsValue(activity)) change(() => { Package = activity; Uri = string.Empty; });
          else { status = 404; return null; }
          return null;
        case "GET hotkeys/macros":
          return new JObject { ["hotkeys/macros"] = new JArray(apps.Select(a => new JObject { ["id"] = a.Key, ["value"] = new JObject { ["ACTIVITY_NAME"] = a.Value } })) };
        case "GET nettvapps/device/properties":
          return new JArray(new JObject { ["devicemac"] = Mac, ["ipaddress"] = address.ToString() });
        case "POST input/key":
          var key = (string)request?["key"];
          if (string.IsNullOrEmpty(key)) { status = 400; return null; }
          change(() => press(key));
          return null;
      }
      status = 404;
      return null;
    }

    void press(string key)
    {
      LastKey = key;
      switch (key)
      {
        case "VolumeUp": Volume = Math.Min(MaxVolume, Volume + 1); break;
        case "VolumeDown": Volume = Math.Max(MinVolume, Volume - 1); break;
        case "Mute": Muted = !Muted; break;
        case "Standby": Power = Power == "On" ? "Standby" : "On"; break;
        case "ChannelStepUp": Channel++; break;
        case "ChannelStepDown": Channel = Math.Max(1, Channel - 1); break;
      }
    }

    JObject powerState() { return new JObject { ["powerstate/powerstate"] = Power }; }
    JObject volume() { return new JObject { ["level"] = Volume, ["minOutOfSyncVolume"] = MinVolume, ["maxOutOfSyncVolume"] = MaxVolume, ["muted"] = Muted }; }
    JObject current() { return new JObject { ["application"] = new JObject { ["packageName"] = Package, ["uri"] = Uri } }; }

    void change(Action set)
    {
      set();
      Monitor.PulseAll(padlock);
      onConsole?.Invoke($"TV state: power {Power} volume {Volume} muted {Muted} app {Package} {Uri} channel {Channel} key {LastKey}");
    }

    /// <summary>Answers with each part whose state differs from what the request knows, waiting up to NotifySeconds for one.</summary>
    Task<JToken> notify(JObject known)
    {
      return Task.Run<JToken>(() =>
      {
        var until = DateTime.UtcNow.AddSeconds(NotifySeconds);
        lock (padlock)
          while (true)
          {
            var changed = new JObject();
            if (!JToken.DeepEquals(known?["state"], powerState())) changed["powerstate/powerstate"] = powerState();
            if (!JToken.DeepEquals(known?["power"], volume())) changed["audio/volume"] = volume();
            if (!JToken.DeepEquals(known?["apps"], current())) changed["activities/current"] = current();
            var left = until - DateTime.UtcNow;
            if (changed.Count > 0 || left <= TimeSpan.Zero || web == null) return changed;
            Monitor.Wait(padlock, left);
          }
      });
    }

    /// <summary>True when no pairing is needed, or the request carries a digest made with user and key.</summary>
    bool authorized(HttpContext context, string user, string key)
    {
      if (!needsPairing) return true;
      if (user == null || key == null) return false;
      var header = context.Request.Headers["Authorization"].ToString();
      if (!header.StartsWith("Digest ", StringComparison.OrdinalIgnoreCase)) return false;
      var fields = Regex.Matches(header.Substring(7), "(\\w+)=(?:\"([^\"]*)\"|([^,\\s]*))").ToDictionary(m => m.Groups[1].Value.ToLowerInvariant(), m => m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value);
      string field(string name) { return fields.TryGetValue(name, out var v) ? v : string.Empty; }
      if (field("username") != user || field("nonce") != nonce) return false;
      var ha1 = md5($"{user}:{cRealm}:{key}");
      var ha2 = md5($"{context.Request.Method}:{field("uri")}");
      var expected = field("qop") == string.Empty ? md5($"{ha1}:{nonce}:{ha2}") : md5($"{ha1}:{nonce}:{field("nc")}:{field("cnonce")}:{field("qop")}:{ha2}");
      return field("response") == expected;
    }

    static string md5(string text)
    {
      return Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
    }

    public void Dispose()
    {
      var app = web;
      lock (padlock) { web = null; Monitor.PulseAll(padlock); }
      app?.StopAsync().GetAwaiter().GetResult();
      (app as IDisposable)?.Dispose();
    }
  }
}
