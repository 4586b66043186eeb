/*
 * The device model a driver's device classes build on: a device holds its identity, availability,
 * power flag and capabilities; a capability holds its state and the handlers the device sets on it,
 * which the host calls when the controller asks for a change.
 */
using System;
using SOLNOTEC.BaseClass.EntityModel;
using SOLNOTEC.BaseClass.EntityModel.AV;

namespace SOLNOTEC.BaseClass
{
  /// <summary>Marks a class with the name it has in the controller's API.</summary>
  [AttributeUsage(AttributeTargets.Class)]
  public class SOLNOTECApiAttribute : Attribute
  {
    public SOLNOTECApiAttribute(string name) { this.name = name; }
    public string name { get; }
  }

  /// <summary>How a button is pressed: a plain press, released (Low) or held (High).</summary>
  public enum SOLNOTECCommandFunction { Press, Low, High }

  public class SOLNOTECDeviceCapabilities
  {
    public SOLNOTECDevicePower devicePower = new SOLNOTECDevicePower();
    public SOLNOTECAudioLevel audioLevel;
    public SOLNOTECMediaDevice mediaDevice = new SOLNOTECMediaDevice();
    public SOLNOTECMenuButton menuButton;
    public SOLNOTECNumericKeypad numericKeypad;
    public SOLNOTECMediaChannel mediaChannel;
    public SOLNOTECMediaMenuButton mediaMenuButton;
    public SOLNOTECMediaPlayback mediaPlayback;
    public SOLNOTECMediaContentContext mediaContentContext;
  }

  public class SOLNOTECBaseDevice
  {
    public int Number;
    public string Name = string.Empty;
    public string Manufacturer = string.Empty;
    public string Model = string.Empty;
    public string URL = string.Empty;
    public bool isAvailable;
    public bool isOn;
    public SOLNOTECDeviceCapabilities Capabilities { get; } = new SOLNOTECDeviceCapabilities();
    public Action<string> onConsole;
    public Action<string, Exception> onException;

    /// <summary>Reads the device's attributes again; the plain device holds them already.</summary>
    public virtual void RetrieveAttributes()
    {
      onConsole?.Invoke("SOLNOTECBaseDevice.RetrieveAttributes " + Name);
    }
  }

  public class SOLNOTECFlatPanelDisplayDevice : SOLNOTECBaseDevice { }

  public class SOLNOTECListButtonsDevice : SOLNOTECBaseDevice { }
}
