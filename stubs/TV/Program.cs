/*
 * Runs the TV stand-in until Ctrl+C or SIGTERM. TV_ADDRESS (default 127.0.0.1), TV_HTTP_PORT (1925),
 * TV_HTTPS_PORT (1926), TV_COUNTRY (AU, which needs PIN pairing) and TV_APPS
 * ("Name=package,...") choose where it listens and what it holds.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace TVStandIn
{
  public static class Program
  {
    static string setting(string name, string fallback)
    {
      var value = Environment.GetEnvironmentVariable(name);
      return string.IsNullOrWhiteSpace(value) ? fallback : value;
    }

    public static void Main()
    {
      var tv = new TvDevice(setting("TV_ADDRESS", "127.0.0.1"), int.Parse(setting("TV_HTTP_PORT", "1925")), int.Parse(setting("TV_HTTPS_PORT", "1926")),
        setting("TV_COUNTRY", "AU"), setting("TV_APPS", "Netflix=com.netflix.ninja,YouTube=com.google.android.youtube.tv"));
      var stop = new ManualResetEventSlim();
      Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
      using var term = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.Set(); });
      tv.Start();
      stop.Wait();
      tv.Dispose();
    }
  }
}
