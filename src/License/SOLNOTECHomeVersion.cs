/*
 * Reads the control system firmware version by running the console "ver" command and searching the
 * reply for "cp4n build " or "cp4 build ". A successful result is cached, and every public call
 * goes through set under padlock. Failed reads are throttled: the first three attempts run freely,
 * and after that an attempt runs only once 60000 ms have passed since the previous one. atLeast
 * compares the cached major and minor numbers and returns the caller's unknown value while no
 * version has been read.
 */
using System;
using System.Text.RegularExpressions;
using Crestron.SimplSharp;

namespace SOLNOTEC.License
{
  public static class SOLNOTECHomeVersion
  {
    private static readonly object padlock = new object();
    public static Action<string> onConsole;
    public static Action<string, Exception> onException;

    private static string versionSet = string.Empty;
    private static int major = 0;
    private static int minor = 0;
    private static int countSet = 0;
    private static int time = 0;

    public static string version()
    {
      onConsole?.Invoke($"version()");
      lock (padlock)
      {
        SOLNOTECHomeVersion.set();
        return versionSet;
      }
    }

    public static bool atLeast(int major, int minor, bool unknown = false)
    {
      onConsole?.Invoke($"atLeast(major:{major},minor:{minor})");
      lock (padlock)
      {
        SOLNOTECHomeVersion.set();
        if (versionSet == string.Empty)
          return unknown;
        // Example: for version "2.8001.52", atLeast(2, 8000) and atLeast(1, 9) are true, while
        // atLeast(2, 8002) and atLeast(3, 0) are false.
        return SOLNOTECHomeVersion.major > major || (SOLNOTECHomeVersion.major == major && !(SOLNOTECHomeVersion.minor < minor));
      }
    }

    private static void set()
    {
      if (versionSet != string.Empty)
        return;
      if (countSet >= 3 && Environment.TickCount - time < 60000)
        return;
      ++countSet;
      // Every attempt restarts the 60000 ms wait.
      time = Environment.TickCount;
      onConsole?.Invoke($"set(count:{countSet})");
      try
      {
        string resp = string.Empty;
        bool send = CrestronConsole.SendControlSystemCommand("ver", ref resp);
        Match result = match(resp);
        onConsole?.Invoke($"send = {send}, match = {result.Success}");
        if (!result.Success)
          return;
        // If either parse throws, versionSet stays empty, so the next call tries again.
        SOLNOTECHomeVersion.major = Int32.Parse(result.Groups[2].Value);
        SOLNOTECHomeVersion.minor = Int32.Parse(result.Groups[3].Value);
        SOLNOTECHomeVersion.versionSet = result.Groups[1].Value;
      }
      catch (Exception e)
      {
        onException?.Invoke("failed to get version", e);
      }
    }

    private static Match match(string resp)
    {
      onConsole?.Invoke($"match");
      Match match = Match.Empty;
      string[] probeStrings = { "cp4n build ", "cp4 build " };
      foreach (var find in probeStrings)
      {
        // Group 1 is the full three-part version, group 2 the major number (no leading zero) and
        // group 3 the minor number. "cp4 build 2.8001.52" yields "2.8001.52", 2 and 8001.
        match = Regex.Match(resp ?? string.Empty,
          Regex.Escape(find) + @"(([1-9][0-9]{0,3})[.]([0-9]{1,4})[.][0-9]{1,4})");
        if (match.Success)
          break;
      }
      return match;
    }
  }
}
