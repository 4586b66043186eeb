/*
 * The audio-video capabilities of the device model: the media device with its nodes, connectors
 * and routes, channel, media menu and playback buttons,; with the key
 * names a display sends and the id of its audio-out node.
 */
using System;
using System.Collections.Generic;

namespace SOLNOTEC.BaseClass.EntityModel.AV
{
  /// <summary>
  /// Content kinds a node or connector carries.
  /// </summary>
  public enum SOLNOTECMediaDeviceContentAttribute { Video, Audio }

  public enum SOLNOTECMediaDeviceConnectorType { Generic, Tuner, HdmiIn }

  public class SOLNOTECMediaDeviceNode
  {
    public string Entity;
    public string Name;
    /// <summary>
    /// No initializer, so the list is null until it is set.
    /// </summary>
    public List<SOLNOTECMediaDeviceContentAttribute> ContentAttributes;
    public string SubContainerId;
  }

  public class SOLNOTECMediaDeviceConnector
  {
    public string Name, Node, Group, SlotLabel;
    public SOLNOTECMediaDeviceConnectorType Type;
    public List<SOLNOTECMediaDeviceContentAttribute> ContentAttributes;
  }

  public class SOLNOTECMediaDeviceAvailableRoute
  {
    public List<string> VideoSources, AudioSources;
  }

  /// <summary>
  /// The source picked for a sink. The flat-panel display reads Video from the route keyed by
  /// Connectors.AudioOut as its route.
  /// </summary>
  public class SOLNOTECMediaDeviceActiveRoute
  {
    public string Video, Audio;
  }

  /// <summary>
  /// Maps are keyed by id and start as null. onRoute receives the requested routes keyed by sink
  /// id: the Start example sends one entry for Connectors.AudioOut, with the same name for video
  /// and audio.
  /// </summary>
  public class SOLNOTECMediaDevice
  {
    public Dictionary<string, SOLNOTECMediaDeviceNode> nodes;
    public Dictionary<string, SOLNOTECMediaDeviceConnector> connectors;
    public Dictionary<string, SOLNOTECMediaDeviceAvailableRoute> availableRoutes;
    public Dictionary<string, SOLNOTECMediaDeviceActiveRoute> activeRoutes;
    public bool hasNodeSubContainers;
    /// <summary>
    /// null until the device sets it. Calling it then throws, and the display's request catches
    /// that and reports the call as not passed on.
    /// </summary>
    public Action<Dictionary<string, SOLNOTECMediaDeviceActiveRoute>> onRoute;
  }

  public class SOLNOTECMediaChannel
  {
    /// <summary>
    /// The has flags of this and the following capabilities are plain bools, so every optional
    /// feature reads as absent until the device sets it.
    /// </summary>
    public bool hasCurrent, hasName, hasSet, hasLast;
    /// <summary>
    /// Each handler takes the kind of press: a plain press, released (Low) or held (High).
    /// </summary>
    public Action<SOLNOTECCommandFunction> onUp, onDown;
  }

  public class SOLNOTECMediaMenuButton
  {
    public bool hasAudio, hasGuide, hasLetterButtonA, hasLetterButtonB, hasLetterButtonC, hasLetterButtonD, hasOnDemand, hasVideo;
    public Action<SOLNOTECCommandFunction> onSubtitle, onColorButtonRed, onColorButtonGreen, onColorButtonYellow, onColorButtonBlue;
  }

  public enum SOLNOTECMediaPlaybackPlaybackStatus { Stop, Play, Pause }

  public class SOLNOTECMediaPlaybackContentInfo
  {
    /// <summary>
    /// Starts as empty, so a new content info never has a null title.
    /// </summary>
    public string title = string.Empty;
  }

  public class SOLNOTECMediaPlayback
  {
    public SOLNOTECMediaPlaybackPlaybackStatus status;
    public SOLNOTECMediaPlaybackContentInfo contentInfo;
    public bool hasStatus, hasContentInfo, hasChapterPosition, hasPosition, hasRepeatMode, hasShuffleMode, hasEject, hasFavorite, hasFirst, hasLast, hasLive,
      hasNextDisc, hasPreviousDisc, hasRepeat, hasReplay, hasSelectItem, hasSetRepeatMode, hasSetShuffleMode, hasShuffle, hasSpeedSlow, hasUserFeedbackNegative, hasUserFeedbackPositive;
    public Action<SOLNOTECCommandFunction> onPlay, onPause, onTogglePlayPause, onStop, onNext, onPrevious, onForwardSkip, onReverseSkip, onForwardScan, onReverseScan, onRecord;
  }

  /// <summary>Key names the TV's input/key call takes.</summary>
  public static class Keys
  {
    /// <summary>
    /// The TV-side names for buttons. forward and reverse send Next and Previous, while scanForward
    /// and scanReverse send FastForward and Rewind.
    /// </summary>
    public const string up = "CursorUp", down = "CursorDown", left = "CursorLeft", right = "CursorRight", select = "Confirm", back = "Back", home = "Home",
      info = "Info", options = "Options", settings = "Adjust", search = "Find", period = "Dot", channelUp = "ChannelStepUp", channelDown = "ChannelStepDown",
      subtitle = "Subtitle", red = "RedColour", green = "GreenColour", yellow = "YellowColour", blue = "BlueColour", play = "Play", pause = "Pause",
      playPause = "PlayPause", stop = "Stop", forward = "Next", reverse = "Previous", scanForward = "FastForward", scanReverse = "Rewind", record = "Record",
      raise = "VolumeUp", lower = "VolumeDown";
  }

  /// <summary>
  /// AudioOut is the one key shared by the display's route lookup and by routing requests, so
  /// changing its value affects both.
  /// </summary>
  public static class Connectors
  {
    /// <summary>Id of a display's audio-out node.</summary>
    public const string AudioOut = "Room";
  }
}
