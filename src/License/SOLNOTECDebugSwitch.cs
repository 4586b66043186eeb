/*
 * Decides whether debug logging is on by OR-ing the constructor's atStart flag, two file flags and
 * an optional alsoOn callback. It starts the logger when the result turns on. Start reads the
 * driver version and creates both file flags, routing their changes into DebugChanged. If alsoOn
 * is set, Start also begins periodic polling. DebugChanged recomputes the state under debugLock
 * and raises onChanged outside it. Dispose sets isDisposed, which makes later polls and changes
 * return early, and releases the poller, flags and logger.
 */
using System;
using System.Reflection;
using Crestron.SimplSharp;
using SOLNOTEC.Support;

namespace SOLNOTEC.License
{
  public class SOLNOTECDebugSwitch : IDisposable
  {
    public Action<bool> onChanged;
    public Action<string, Exception> onException;
    public Action<string> onConsole;
    /// <summary>
    /// Optional extra condition. If it is set before Start, it is polled, and a true result turns
    /// debugging on.
    /// </summary>
    public Func<bool> alsoOn;          

    private bool switchedOn;       
    private Assembly assembly;
    private string library;
    private bool atStart;
    private SOLNOTECFileFlag assemblyFlag;          
    private SOLNOTECFileFlag stemFlag;          
    private SOLNOTECPolling poller;
    /// <summary>
    /// Last value seen from alsoOn. Only a change from it triggers DebugChanged.
    /// </summary>
    private bool pollResult = false;    
    private bool isDisposed;            

    private SOLNOTECLogger logger = new SOLNOTECLogger();
    public SOLNOTECLogger Logger { get { return logger; } private set { logger = value; } }

    private string version = "5.0.0.0";
    private object debugLock = new object(); // guards the debug state
    public bool isOn { get { return switchedOn; } private set { switchedOn = value; } }
    public string driverVersion { get { return version; } private set { version = value; } }

    public SOLNOTECDebugSwitch(Assembly assembly, string module, bool atStart)
    {
      this.assembly = assembly;
      library = module;
      this.atStart = atStart;
      isOn = atStart;
      if (isOn)
        startLogger();
    }

    public void Dispose()
    {
      onConsole?.Invoke($"Dispose()");
      isDisposed = true;
      poller?.Dispose();
      assemblyFlag?.Dispose();
      stemFlag?.Dispose();
      Logger?.Stop();
    }

    public void Start()
    {
      var name = assembly.GetName().Name;
      driverVersion = SOLNOTECLicenseFiles.driverVersion(assembly);
      if (driverVersion == string.Empty)
        driverVersion = "5.0.0.0";
      onConsole?.Invoke($"Start() [{name}]");
      if (atStart)
        CrestronConsole.PrintLine($"{library} License module v{driverVersion}");
      // One flag is named after the assembly and the other after the shared stem. Either one being
      // set turns debugging on.
      assemblyFlag = new SOLNOTECFileFlag(SOLNOTECLicenseFiles.cDirectory, name);
      stemFlag = new SOLNOTECFileFlag(SOLNOTECLicenseFiles.cDirectory, SOLNOTECLicenseFiles.cStem);

      SOLNOTECFileFlag[] flags = new SOLNOTECFileFlag[] { assemblyFlag, stemFlag };
      foreach (var f in flags)
      {
        f.onException = (r, e) => Exception(r, e);
        f.onChanged = OnFlagChanged;
        f.Start();
      }

      if (alsoOn != null)  
      {
        poller = new SOLNOTECPolling();
        poller.lowPriority = false;
        poller.onException = OnException;
        poller.onTimedout = () => Poll();
        poller.Start(30);    
        // Polls once immediately so the first result does not wait for the timer.
        Poll();
      }
    }

    private void Poll()
    {
      if (isDisposed)
        return;
      bool s = false;
      try
      {
        // A throwing callback is reported and treated as false.
        s = alsoOn?.Invoke() ?? false;
      }
      catch (Exception e)
      {
        onException?.Invoke("missing alsoOn()", e);
      }
      if (s == pollResult)
        return;
      pollResult = s;
      DebugChanged();
    }

    public void Log(string message)
    {
      Logger.Log(message);
    }

    private void DebugChanged()
    {
      onConsole?.Invoke($"DebugChanged()");
      if (isDisposed)
        return;
      bool on;
      lock (debugLock)
      {
        // atStart is part of the OR, so a switch created with atStart true can never turn off.
        on = atStart || pollResult || (assemblyFlag?.isSet ?? false) || (stemFlag?.isSet ?? false);
        if (on == isOn)
          return;
        CrestronConsole.PrintLine($"{library} License module v{driverVersion} debugging {(on ? "enabled" : "disabled")}");
        this.isOn = on;
        // Only the off-to-on transition starts the logger.
        if (on)
          startLogger();
      }
      onChanged?.Invoke(on);  
    }

    private void startLogger()
    {
      Logger.Start();
      if (Logger.displayMessage == null)
        Logger.displayMessage = new Action<string>((v) => OnDisplayMessage(v));
    }

    private void Exception(string comment, Exception e)
    {
      onException?.Invoke(comment, e);  
    }

    private void OnFlagChanged(bool on)
    {
      DebugChanged();
    }

    private void OnException(string comment, Exception e)
    {
      onException?.Invoke(comment, e);
    }

    private void OnDisplayMessage(string message)
    {
      CrestronConsole.PrintLine($"{library} License module v{message}");
    }
  }
}
