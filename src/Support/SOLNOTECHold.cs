/*
 * Repeats a held button: start waits cDelayMs, then hands the repeat action to push every
 * cRepeatMs until stop.
 */
using System;
using System.Threading;

namespace SOLNOTEC.Support
{
  public class SOLNOTECHold : IDisposable
  {
    public const int cDelayMs = 500;
    public const int cRepeatMs = 250;

    public Action<string> onConsole;
    public Action<string, Exception> onException;

    private readonly object padlock = new object();
    private Timer timer;

    public void start(Action repeat, Action<Action> push)
    {
      onConsole?.Invoke("SOLNOTECHold.start");
      lock (padlock)
      {
        timer?.Dispose();
        // A second start disposes the running timer, so only one repeat is ever active; the first
        // push comes after cDelayMs and then every cRepeatMs, e.g. at 500, 750 and 1000 ms for a
        // one-second hold.
        timer = new Timer(_ =>
        {
          // push decides where repeat runs; an exception goes to onException so the timer keeps
          // firing.
          try { push(repeat); }
          catch (Exception ex) { onException?.Invoke("SOLNOTECHold.repeat", ex); }
        }, null, cDelayMs, cRepeatMs);
      }
    }

    public void stop()
    {
      lock (padlock)
      {
        timer?.Dispose();
        timer = null;
      }
    }

    public void Dispose()
    {
      stop();
    }
  }
}
