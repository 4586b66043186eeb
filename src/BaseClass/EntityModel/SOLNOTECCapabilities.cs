/*
 * The general capabilities of the device model: power, audio level with its range, menu buttons
 * the numeric keypad and the content context. Each holds its state and the handlers its device sets.
 */
using System;

namespace SOLNOTEC.BaseClass.EntityModel
{
  public enum SOLNOTECDevicePowerState { Off, On }

  public class SOLNOTECDevicePower
  {
    public SOLNOTECDevicePowerState state;
    public Action onOn, onOff, onToggle;
  }

  public class SOLNOTECRange
  {
    public double min, max, step;
  }

  public class SOLNOTECAudioLevel
  {
    public double relative;
    public SOLNOTECRange relativeRange = new SOLNOTECRange { min = 0, max = 1, step = 0.01 };
    public bool isMuted;
    public bool hasDecibels, hasSetDecibels, hasMinIsNegativeInfinity, hasMode, hasSetMode, hasSetToDefault;
    public Action<SOLNOTECCommandFunction> onRaise, onLower;
    public Action<double> onSetRelative;
    public Action onMute, onUnmute, onToggleMute;
  }

  public class SOLNOTECMenuButton
  {
    public bool hasClear, hasExit, hasMenu, hasPageDown, hasPageUp, hasPopupMenu, hasTopMenu;
    public Action<SOLNOTECCommandFunction> onUp, onDown, onLeft, onRight, onSelect, onBack, onHome, onInfo, onOptions, onSettings, onSearch;
  }

  public class SOLNOTECNumericKeypad
  {
    public bool hasText, hasAsterisk, hasBackspace, hasClear, hasComma, hasHyphen, hasPound;
    public Action<long, SOLNOTECCommandFunction> onNumber;
    public Action<SOLNOTECCommandFunction> onPeriod, onEnter;
  }

  public enum SOLNOTECMediaContentContextSuitability { Primary, Secondary }

  public class SOLNOTECMediaContentContext
  {
    public bool hasMicrophone, hasVideoCamera;
    public SOLNOTECMediaContentContextSuitability videoDisplay, speaker;
  }
}
