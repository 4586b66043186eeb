/*
 * Timers. SOLNOTECTimer runs an action once after the given seconds, or every so many seconds
 * when repeat is set. SOLNOTECPolling raises onTimedout every interval given to Start; after
 * Failed the interval doubles up to backoffMaximum, and Succeeded brings it back. A polling made
 * while an owner is registered as ambient belongs to it and is disposed when release(owner) runs.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace SOLNOTEC.Support
{
  public class SOLNOTECTimer : IDisposable
  {
    private readonly Timer timer;

    public SOLNOTECTimer(Action action, int seconds, bool repeat, bool now)
    {
      var period = repeat ? Math.Max(1, seconds) * 1000 : Timeout.Infinite;
      timer = new Timer(_ => action(), null, now ? 0 : Math.Max(0, seconds) * 1000, period);
    }

    public void Dispose()
    {
      timer.Dispose();
    }
  }

  public class SOLNOTECPolling : IDisposable
  {
    private static readonly List<SOLNOTECPolling> owned = new List<SOLNOTECPolling>();

    /// <summary>The owner that pollings made from now on belong to.</summary>
    public static object ambient;

    /// <summary>A hint that the ticks may wait behind other work; they run on the thread pool either way.</summary>
    public bool lowPriority = true;
    public int backoffMaximum = 300;
    public Action<string> onConsole;
    public Action<string, Exception> onException;
    public Action onTimedout;

    private readonly object owner;
    private readonly object padlock = new object();
    private Timer timer;
    private int seconds;
    private int current;
    private bool disposed;

    public SOLNOTECPolling()
    {
      owner = ambient;
      if (owner != null)
        lock (owned) owned.Add(this);
    }

    public static void release(object owner)
    {
      List<SOLNOTECPolling> mine;
      lock (owned)
      {
        mine = owned.FindAll(p => p.owner == owner);
        owned.RemoveAll(p => p.owner == owner);
        if (ambient == owner) ambient = null;
      }
      foreach (var p in mine) p.Dispose();
    }

    public void Start(int seconds)
    {
      onConsole?.Invoke("SOLNOTECPolling.Start " + seconds);
      lock (padlock)
      {
        this.seconds = Math.Max(1, seconds);
        schedule(this.seconds);
      }
    }

    public void Stop()
    {
      lock (padlock)
      {
        timer?.Dispose();
        timer = null;
      }
    }

    public void Succeeded()
    {
      lock (padlock)
        if (timer != null && current != seconds) schedule(seconds);
    }

    public void Failed()
    {
      lock (padlock)
        if (timer != null) schedule(Math.Max(seconds, Math.Min(backoffMaximum, current * 2)));
    }

    private void schedule(int interval)
    {
      if (disposed) return;
      current = interval;
      timer?.Dispose();
      timer = new Timer(_ => tick(), null, interval * 1000, interval * 1000);
    }

    private void tick()
    {
      try
      {
        onTimedout?.Invoke();
      }
      catch (Exception ex)
      {
        onException?.Invoke("SOLNOTECPolling.tick", ex);
      }
    }

    public void Dispose()
    {
      lock (padlock)
      {
        disposed = true;
        timer?.Dispose();
        timer = null;
      }
    }
  }
}
