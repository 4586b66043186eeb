/*
 * A small HTTP client over the .NET HTTP classes. sendString sends one request and returns the
 * body of the answer (empty when none came); Answered, Succeeded, Status, Outcome and
 * NoAnswerReason (the seconds waited when no answer came) describe the last request. checkCertificates false accepts any server certificate
 * (a TV's own is self-signed); keepAlive false closes the connection after each request.
 * AddDigestAuthentication answers the server's digest challenge with the given user and password.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;

namespace SOLNOTEC.Support
{
  public enum HttpOutcome { Ok, Refused, Failed, NoAnswer }

  public class SOLNOTECHttp : IDisposable
  {
    public Action<string> onConsole;
    /// <summary>Seconds a request may take.</summary>
    public int TimeOut = 10;

    public bool Answered { get; private set; }
    public bool Succeeded { get; private set; }
    public int Status { get; private set; }
    public HttpOutcome Outcome { get; private set; } = HttpOutcome.NoAnswer;
    public string NoAnswerReason { get; private set; } = string.Empty;

    private readonly bool checkCertificates;
    private readonly bool keepAlive;
    private readonly object padlock = new object();
    private HttpClient client;

    public SOLNOTECHttp(bool checkCertificates, bool keepAlive)
    {
      this.checkCertificates = checkCertificates;
      this.keepAlive = keepAlive;
      client = create(null);
    }

    private HttpClient create(ICredentials credentials)
    {
      var handler = new SocketsHttpHandler { Credentials = credentials, PreAuthenticate = credentials != null };
      if (!checkCertificates) handler.SslOptions.RemoteCertificateValidationCallback = (s, c, ch, e) => true;
      return new HttpClient(handler) { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
    }

    public void AddDigestAuthentication(string user, string password)
    {
      lock (padlock)
      {
        client.Dispose();
        client = create(new NetworkCredential(user, password));
      }
    }

    public string sendString(string method, string url, string body, IDictionary<string, string> headers, string contentType)
    {
      onConsole?.Invoke("SOLNOTECHttp.sendString " + method + " " + url);
      Answered = false;
      Succeeded = false;
      Status = 0;
      Outcome = HttpOutcome.NoAnswer;
      NoAnswerReason = string.Empty;
      var started = DateTime.UtcNow;
      try
      {
        HttpClient http;
        lock (padlock) http = client;
        using (var request = new HttpRequestMessage(new HttpMethod(method), url))
        using (var cancel = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(Math.Max(1, TimeOut))))
        {
          if (body != null) request.Content = new StringContent(body, Encoding.UTF8, string.IsNullOrEmpty(contentType) ? "application/json" : contentType);
          if (headers != null) foreach (var kvp in headers) request.Headers.TryAddWithoutValidation(kvp.Key, kvp.Value);
          request.Headers.ConnectionClose = !keepAlive;
          using (var response = http.SendAsync(request, cancel.Token).GetAwaiter().GetResult())
          {
            var text = response.Content.ReadAsStringAsync(cancel.Token).GetAwaiter().GetResult();
            Answered = true;
            Status = (int)response.StatusCode;
            Succeeded = response.IsSuccessStatusCode;
            Outcome = Succeeded ? HttpOutcome.Ok : Status == 401 || Status == 403 ? HttpOutcome.Refused : HttpOutcome.Failed;
            return text;
          }
        }
      }
      catch (Exception ex)
      {
        NoAnswerReason = ((int)(DateTime.UtcNow - started).TotalSeconds).ToString(System.Globalization.CultureInfo.InvariantCulture);
        onConsole?.Invoke("SOLNOTECHttp.sendString no answer: " + ex.Message);
        return string.Empty;
      }
    }

    public void Dispose()
    {
      lock (padlock) client.Dispose();
    }
  }
}
