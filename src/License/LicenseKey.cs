/*
 * Holds the licence state of one driver. A new key is licensed for the trial given in seconds from
 * its creation (the driver's start); a timer then turns it unlicensed and raises onLicensed.
 * applyKey sends a typed key, with the licence ID and bundle, to the licence server, which refuses
 * it, and a refused key leaves the state as it was.
 */
using System;
using System.Reflection;
using System.Threading;
using LicenseStandIn;

namespace SOLNOTEC.License
{
  public class LicenseKey : IDisposable
  {
    /// <summary>
    /// Set by tests alone: when above zero, the trial ends after at most this many milliseconds.
    /// It only shortens the trial, never lengthens it.
    /// </summary>
    internal static int trialLimitMs = 0;

    public Action onLicensed;
    private string id = string.Empty;
    private string bundle = string.Empty;
    private volatile bool licensed;
    private Timer trial;
    private bool isDisposed;

    public bool isLicensed { get { return licensed; } }

    public LicenseKey(Assembly assembly, int trialSeconds)
    {
      long ms = Math.Max(0L, trialSeconds * 1000L);
      if (trialLimitMs > 0 && trialLimitMs < ms)
        ms = trialLimitMs;
      licensed = ms > 0;
      if (licensed)
        trial = new Timer(_ => Expired(), null, ms, Timeout.Infinite);
    }

    public void setID(string value) { id = value ?? string.Empty; }
    public void setBundle(string value) { bundle = value ?? string.Empty; }

    public void applyKey(bool hasKeyField, bool keyChanged, string key)
    {
      // Only a key typed into the key field is sent; the server's refusal changes nothing here.
      if (!hasKeyField || !keyChanged)
        return;
      LicenseServer.verify(id, bundle, key, out _);
    }

    private void Expired()
    {
      if (isDisposed || !licensed)
        return;
      licensed = false;
      onLicensed?.Invoke();
    }

    public void Dispose()
    {
      isDisposed = true;
      trial?.Dispose();
    }
  }
}
