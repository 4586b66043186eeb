/*
 * Adapts the TV SDK object to the controller's flat-panel display capabilities. The constructor
 * wires the power, audio and route callbacks and creates the menu, keypad, channel, media-menu and
 * playback capabilities, whose buttons forward key names to the SDK. build then sets the audio
 * range and builds the media node, connector and route tables from input labels and app names.
 * powerNow, outputNow and routeNow take reported state, update the cached copy under padlock and
 * return whether anything changed. Route requests arrive in mediaRoute. It picks a target, asks
 * the SDK to switch input or launch an app, then records the new active route and raises the SDK's
 * onUpdate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SOLNOTEC.BaseClass;
using SOLNOTEC.BaseClass.EntityModel;
using SOLNOTEC.BaseClass.EntityModel.AV;
using Newtonsoft.Json.Linq;

namespace SOLNOTEC.Devices
{
  public class PhilipsDisplay : SOLNOTECFlatPanelDisplayDevice
  {
    public const string cDisplay = "display";
    public const string cAudioOut = "audioOut";
    public const string cTV = "tv";
    /// <summary>
    /// Highest HDMI number that mediaBuild creates. Together with the tuner it gives five fixed
    /// sources: "tv" and hdmi1 to hdmi4.
    /// </summary>
    public const int cHdmi = 4;
    /// <summary>
    /// URI handed to watchInput when the "tv" source is chosen.
    /// </summary>
    public const string cTVUri = "content://android.media.tv/channel";

    private readonly SOLNOTECPhilipsTV tvSDK;
    /// <summary>
    /// Guards the volume bounds, the cached volume, the apps table and the active-route reads and
    /// writes that decide a route change.
    /// </summary>
    private readonly object padlock = new object();
    /// <summary>
    /// Raw device volume bounds that map to relative 0..1. They stay 0..60 until outputNow receives
    /// a valid min/max pair.
    /// </summary>
    private int lowLevel;
    private int highLevel = 60;
    /// <summary>
    /// -1 means no level has been reported yet. While it is negative, outputNow leaves
    /// audio.relative untouched.
    /// </summary>
    private int volume = -1;
    /// <summary>
    /// Maps identifiers such as "app1" to app names. mediaBuild clears and refills it.
    /// </summary>
    private readonly Dictionary<string, string> apps = new Dictionary<string, string>();
    public PhilipsDisplay(SOLNOTECPhilipsTV tv)
    {
      tvSDK = tv;
      Number = 1;
      Name = "Philips TV";
      Manufacturer = "Philips";
      Model = "Android TV";
      isAvailable = false;
      power.state = SOLNOTECDevicePowerState.Off;
      power.onOn = powerOn;
      power.onOff = powerOff;
      power.onToggle = powerToggle;
      // The audio property reads Capabilities.audioLevel, so this object must exist before the
      // audio handlers below are set on it.
      Capabilities.audioLevel = new SOLNOTECAudioLevel();
      audio.onRaise = audioRaise;
      audio.onLower = audioLower;
      audio.onSetRelative = audioSetRelative;
      audio.onMute = audioMute;
      audio.onUnmute = audioUnmute;
      audio.onToggleMute = audioToggleMute;
      media.onRoute = mediaRoute;
      // Each of these methods first stores a new capability object and then sets handlers through
      // the matching property, which reads that object back.
      menuBuild();
      keypadBuild();
      channelBuild();
      mediaMenuBuild();
      mediaPlaybackBuild();
    }
    public SOLNOTECDevicePower power => Capabilities.devicePower;
    public SOLNOTECAudioLevel audio => Capabilities.audioLevel;
    public SOLNOTECMediaDevice media => Capabilities.mediaDevice;
    public SOLNOTECMenuButton menu => Capabilities.menuButton;
    public SOLNOTECNumericKeypad keypad => Capabilities.numericKeypad;
    public SOLNOTECMediaChannel channel => Capabilities.mediaChannel;
    public SOLNOTECMediaMenuButton mediaMenu => Capabilities.mediaMenuButton;
    public SOLNOTECMediaPlayback playback => Capabilities.mediaPlayback;
    public SOLNOTECPhilipsTV tv => tvSDK;
    /// <summary>
    /// Raw device volume, not the relative value. It is -1 until a level is reported.
    /// </summary>
    public int level { get { lock (padlock) return volume; } }
    /// <summary>
    /// Logs when the binding is created, not when the button is pressed. The returned delegate
    /// sends the captured key name with whatever function the controller passes.
    /// </summary>
    private Action<SOLNOTECCommandFunction> key(string key)
    {
      onConsole?.Invoke($"key(key:{key})");
      return f => this.key(key, f);
    }
    public void build(IList<string> inputNames, IList<string> apps)
    {
      onConsole?.Invoke($"build(tv#{inputNames?.Count ?? 0}, app#{apps?.Count ?? 0})");
      lock (padlock)
      {
        // Relative volume runs 0..1 in steps of 0.01. toLevel converts it to the device range.
        audio.relativeRange = new SOLNOTECRange
        {
          min = 0,
          max = 1,
          step = 0.01
        };
        audio.hasDecibels = false;
        audio.hasSetDecibels = false;
        audio.hasMinIsNegativeInfinity = false;
        audio.hasMode = false;
        audio.hasSetMode = false;
        audio.hasSetToDefault = false;
        mediaBuild(inputNames, apps);
      }
    }
    /// <summary>
    /// Returns false when the capability state and isOn already match the report, so callers can
    /// skip announcing an unchanged power state.
    /// </summary>
    internal bool powerNow(bool isOn)
    {
      onConsole?.Invoke($"powerNow(on:{isOn})");
      var state = isOn ? SOLNOTECDevicePowerState.On : SOLNOTECDevicePowerState.Off;
      lock (padlock)
      {
        if (power.state == state && this.isOn == isOn)
          return false;
        power.state = state;
        this.isOn = isOn;
      }
      return true;
    }
    /// <summary>
    /// Worked example: with min 0, max 60 and level 30, volume becomes 30 and relative 0.5. A level
    /// of 80 clamps to 60, giving relative 1.0. Returns true only if relative or mute actually
    /// changed.
    /// </summary>
    internal bool outputNow(int level, int min, int max, bool? muted)
    {
      onConsole?.Invoke($"outputNow(level:{level},min:{min},max:{max},muted:{muted})");
      var updated = false;
      lock (padlock)
      {
        // Bounds are taken only when both are non-negative and min is below max. Otherwise the
        // previous range stays, which also keeps the division below from hitting zero.
        if (0 <= min && min < max)
        {
          lowLevel = min;
          highLevel = max;
        }
        // A negative level means "no level in this report", so the cached volume is kept.
        if (0 <= level)
          volume = Math.Max(lowLevel, Math.Min(highLevel, level));
        if (0 <= volume)
        {
          var relative = (double)(volume - lowLevel) / (highLevel - lowLevel);
          // The small tolerance stops floating-point noise from counting as a change.
          if (Math.Abs(audio.relative - relative) > 0.0001)
          {
            audio.relative = relative;
            updated = true;
          }
        }
        // A null muted means the report carried no mute state.
        if (muted.HasValue && audio.isMuted != muted.Value)
        {
          audio.isMuted = muted.Value;
          updated = true;
        }
      }
      return updated;
    }
    /// <summary>
    /// Clamps to 0..1 and scales to the device range, e.g. 0.5 over 0..60 gives 30, and 1.2 gives
    /// 60. Math.Round rounds halves to even, so 24.5 becomes 24.
    /// </summary>
    private int toLevel(double relative)
    {
      onConsole?.Invoke($"level(relative:{relative})");
      lock (padlock)
        return lowLevel + (int)Math.Round(Math.Max(0, Math.Min(1, relative)) * (highLevel - lowLevel));
    }
    private void key(string key, SOLNOTECCommandFunction f)
    {
      onConsole?.Invoke($"key(key:{key},f:{f})");
      tvSDK.key(key, f);
      // For every function other than High, a volume refresh is requested unless the SDK reports
      // hasNotify. This lets the cached level follow raise and lower presses.
      if (f != SOLNOTECCommandFunction.High && !tvSDK.hasNotify)
        tvSDK.refreshVolume();
    }
    /// <summary>
    /// Finds the configured app whose ACTIVITY_NAME, as returned by findMacro, equals current. It
    /// makes that app the active route. Returns true only when the route actually changed, and false
    /// when it already matched or no app matched.
    /// </summary>
    internal bool routeNow(string current, Func<string, JObject> findMacro)
    {
      onConsole?.Invoke($"routeNow(current:{current})");
      KeyValuePair<string, string>[] local;
      // Takes a snapshot so findMacro, a caller-supplied lookup, runs without holding the lock.
      lock (padlock)
        local = apps.ToArray();

      foreach (var kvp in local)
      {
        var app = findMacro(kvp.Value);
        // Skips apps for which findMacro returns null. The first match in dictionary enumeration
        // order is used.
        if (app == null || SOLNOTECPhilipsTV.text(app.SelectToken("ACTIVITY_NAME")) != current)
          continue;
        lock (padlock)
        {
          // The read and the write sit under one lock, as mediaVideoRoute requires.
          if (mediaVideoRoute() == kvp.Key)
            return false;
          mediaRouteVideo(kvp.Key);
        }
        return true;
      }

      return false;
    }
    private void menuBuild()
    {
      onConsole?.Invoke($"menuBuild()");
      Capabilities.menuButton = new SOLNOTECMenuButton
      {
        hasClear = false,
        hasExit = false,
        hasMenu = false,
        hasPageDown = false,
        hasPageUp = false,
        hasPopupMenu = false,
        hasTopMenu = false
      };
      menu.onUp = key(Keys.up);
      menu.onDown = key(Keys.down);
      menu.onLeft = key(Keys.left);
      menu.onRight = key(Keys.right);
      menu.onSelect = key(Keys.select);
      menu.onBack = key(Keys.back);
      menu.onHome = key(Keys.home);
      menu.onInfo = key(Keys.info);
      menu.onOptions = key(Keys.options);
      menu.onSettings = key(Keys.settings);
      menu.onSearch = key(Keys.search);
    }
    private void keypadBuild()
    {
      onConsole?.Invoke($"keypadBuild()");
      Capabilities.numericKeypad = new SOLNOTECNumericKeypad
      {
        hasText = false,
        hasAsterisk = false,
        hasBackspace = false,
        hasClear = false,
        hasComma = false,
        hasHyphen = false,
        hasPound = false
      };
      keypad.onNumber = keypadNumber;
      keypad.onPeriod = key(Keys.period);
      // Enter sends the same key as menu select. Digits go through keypadNumber.
      keypad.onEnter = key(Keys.select);
    }
    private void channelBuild()
    {
      onConsole?.Invoke($"channelBuild()");
      Capabilities.mediaChannel = new SOLNOTECMediaChannel
      {
        hasCurrent = false,
        hasName = false,
        hasSet = false,
        hasLast = false
      };
      channel.onUp = key(Keys.channelUp);
      channel.onDown = key(Keys.channelDown);
    }
    private void mediaMenuBuild()
    {
      onConsole?.Invoke($"mediaMenuBuild()");
      Capabilities.mediaMenuButton = new SOLNOTECMediaMenuButton
      {
        hasAudio = false,
        hasGuide = false,
        hasLetterButtonA = false,
        hasLetterButtonB = false,
        hasLetterButtonC = false,
        hasLetterButtonD = false,
        hasOnDemand = false,
        hasVideo = false
      };
      mediaMenu.onSubtitle = key(Keys.subtitle);
      mediaMenu.onColorButtonRed = key(Keys.red);
      mediaMenu.onColorButtonGreen = key(Keys.green);
      mediaMenu.onColorButtonYellow = key(Keys.yellow);
      mediaMenu.onColorButtonBlue = key(Keys.blue);
    }
    private void mediaPlaybackBuild()
    {
      onConsole?.Invoke($"mediaPlaybackBuild()");
      Capabilities.mediaPlayback = new SOLNOTECMediaPlayback();
      playback.status = SOLNOTECMediaPlaybackPlaybackStatus.Stop;
      playback.contentInfo = new SOLNOTECMediaPlaybackContentInfo();
      playback.hasStatus = false;
      playback.hasContentInfo = false;
      playback.hasChapterPosition = false;
      playback.hasPosition = false;
      playback.hasRepeatMode = false;
      playback.hasShuffleMode = false;
      playback.hasEject = false;
      playback.hasFavorite = false;
      playback.hasFirst = false;
      playback.hasLast = false;
      playback.hasLive = false;
      playback.hasNextDisc = false;
      playback.hasPreviousDisc = false;
      playback.hasRepeat = false;
      playback.hasReplay = false;
      playback.hasSelectItem = false;
      playback.hasSetRepeatMode = false;
      playback.hasSetShuffleMode = false;
      playback.hasShuffle = false;
      playback.hasSpeedSlow = false;
      playback.hasUserFeedbackNegative = false;
      playback.hasUserFeedbackPositive = false;
      playback.onPlay = key(Keys.play);
      playback.onPause = key(Keys.pause);
      playback.onTogglePlayPause = key(Keys.playPause);
      playback.onStop = key(Keys.stop);
      // Next and forward skip send the same key, as do previous and reverse skip.
      playback.onNext = key(Keys.forward);
      playback.onPrevious = key(Keys.reverse);
      playback.onForwardSkip = key(Keys.forward);
      playback.onReverseSkip = key(Keys.reverse);
      playback.onForwardScan = key(Keys.scanForward);
      playback.onReverseScan = key(Keys.scanReverse);
      playback.onRecord = key(Keys.record);
    }
    /// <summary>
    /// mediaRoute parses these identifiers back by stripping the four-character "hdmi" prefix, so
    /// the two formats must stay in step, e.g. hdmiId(3) gives "hdmi3".
    /// </summary>
    public static string hdmiId(int input) => $"hdmi{input}";
    public static string appId(int app) => $"app{app}";
    /// <summary>
    /// Adds 4 to the input number, e.g. hdmiUri(2) ends in "/preview_program/6".
    /// </summary>
    public static string hdmiUri(int input) => $"content://android.media.tv/preview_program/{input + 4}";
    /// <summary>
    /// Keeps only letters and digits, lower-cased invariantly. "Net flix!" becomes "netflix", and
    /// null gives an empty string.
    /// </summary>
    public static string letters(string text)
    {
      var builder = new StringBuilder();
      text = text ?? string.Empty;
      for (var i = 0; i < text.Length; ++i)
      {
        var c = text[i];
        if (char.IsLetterOrDigit(c))
          builder.Append(char.ToLowerInvariant(c));
      }
      return builder.ToString();
    }
    /// <summary>
    /// Rebuilds every node, connector and available route from scratch. The only carry-overs are
    /// the audio-out node's Entity and any existing activeRoutes. It runs under padlock from build.
    /// </summary>
    private void mediaBuild(IList<string> inputNames, IList<string> appNames)
    {
      onConsole?.Invoke($"mediaBuild()");
      var any = new List<SOLNOTECMediaDeviceContentAttribute>
      {
          SOLNOTECMediaDeviceContentAttribute.Video, SOLNOTECMediaDeviceContentAttribute.Audio
      };
      var nodes = new Dictionary<string, SOLNOTECMediaDeviceNode>();
      var connectors = new Dictionary<string, SOLNOTECMediaDeviceConnector>();
      var videoSources = new List<string>();

      for (var i = 0; i <= cHdmi; ++i)
      {
        var identifier = i == 0 ? "tv" : hdmiId(i);
        // A missing, null or blank name falls back to a default. With inputNames = ["", "Cable"],
        // index 0 is labelled "Android TV", hdmi1 "Cable", and hdmi2 to hdmi4 "HDMI2" to "HDMI4".
        // SlotLabel always uses the default.
        var given = inputNames != null && inputNames.Count > i ? (inputNames[i] ?? string.Empty).Trim() : string.Empty;
        var label = given.Length > 0 ? given : (i == 0 ? "Android TV" : $"HDMI{i}");
        videoSources.Add(identifier);
        nodes[identifier] = new SOLNOTECMediaDeviceNode
        {
          Entity = null,
          Name = label,
          ContentAttributes = any,
          SubContainerId = null
        };
        connectors[identifier] = new SOLNOTECMediaDeviceConnector
        {
          Name = label,
          Node = identifier,
          Group = null,
          SlotLabel = i == 0 ? "Android TV" : $"HDMI{i}",
          Type = i == 0 ? SOLNOTECMediaDeviceConnectorType.Tuner : SOLNOTECMediaDeviceConnectorType.HdmiIn,
          ContentAttributes = any
        };
      }

      apps.Clear();
      var index = 0;
      // Blank names are skipped without using a number. ["Netflix", " ", "YouTube"] gives app1 =
      // Netflix and app2 = YouTube. Apps get nodes but no connectors.
      foreach (var name in appNames ?? new List<string>())
      {
        if (string.IsNullOrWhiteSpace(name))
          continue;
        var identifier = appId(++index);
        apps[identifier] = name.Trim();
        videoSources.Add(identifier);
        nodes[identifier] = new SOLNOTECMediaDeviceNode
        {
          Entity = null,
          Name = name.Trim(),
          ContentAttributes = any,
          SubContainerId = null
        };
      }

      // Keeps the Entity already attached to the audio-out node, if any, across rebuilds.
      var audioEntity = media.nodes != null && media.nodes.ContainsKey(Connectors.AudioOut) ? media.nodes[Connectors.AudioOut].Entity : null;
      nodes[Connectors.AudioOut] = new SOLNOTECMediaDeviceNode
      {
        Entity = audioEntity,
        Name = "TV audio",
        ContentAttributes = any,
        SubContainerId = null
      };
      nodes["audio"] = new SOLNOTECMediaDeviceNode
      {
        Entity = null,
        Name = "TV audio",
        ContentAttributes = new List<SOLNOTECMediaDeviceContentAttribute> { SOLNOTECMediaDeviceContentAttribute.Audio },
        SubContainerId = null
      };
      connectors["audio"] = new SOLNOTECMediaDeviceConnector
      {
        Name = "TV audio",
        Node = "audio",
        Group = null,
        SlotLabel = "TV audio",
        Type = SOLNOTECMediaDeviceConnectorType.Generic,
        ContentAttributes = any
      };
      media.hasNodeSubContainers = false;
      media.nodes = nodes;
      media.connectors = connectors;
      // The audio-out sink accepts every source for both video and audio, while "audio" accepts
      // them for audio only. ToList gives each route its own list instance.
      media.availableRoutes = new Dictionary<string, SOLNOTECMediaDeviceAvailableRoute>
        {
          { Connectors.AudioOut, new SOLNOTECMediaDeviceAvailableRoute { VideoSources = videoSources, AudioSources = videoSources.ToList() } },
          { "audio", new SOLNOTECMediaDeviceAvailableRoute { VideoSources = new List<string>(), AudioSources = videoSources.ToList() } }
        };
      // Existing active routes survive a rebuild. An entry can therefore name a source that no
      // longer exists until the next route change.
      if (media.activeRoutes == null)
        media.activeRoutes = new Dictionary<string, SOLNOTECMediaDeviceActiveRoute>();
    }
    private bool mediaApp(string identifier, out string app)
    {
      onConsole?.Invoke($"mediaApp(id::{identifier})");
      lock (padlock)
        return apps.TryGetValue(identifier, out app);
    }
    private string mediaVideoRoute()
    {
      onConsole?.Invoke($"mediaVideoRoute()");
      // Caller must hold this display's lock when intending to use the result to perform a route change.
      if (media.activeRoutes == null || !media.activeRoutes.TryGetValue(Connectors.AudioOut, out SOLNOTECMediaDeviceActiveRoute route) || route == null)
        return null;
      // Returns null when there is no active-route table, no audio-out entry or a null entry.
      return route.Video;
    }
    private void mediaRouteVideo(string identifier)
    {
      onConsole?.Invoke($"mediaRouteVideo(identifier:{identifier})");
      // Replaces the whole table, pointing both sinks at the same source. The "audio" sink gets an
      // empty Video value.
      media.activeRoutes = new Dictionary<string, SOLNOTECMediaDeviceActiveRoute>
        {
          { Connectors.AudioOut, new SOLNOTECMediaDeviceActiveRoute { Video = identifier, Audio = identifier } },
          { "audio", new SOLNOTECMediaDeviceActiveRoute { Video  = String.Empty, Audio = identifier } }
        };
    }
    /// <summary>
    /// Reads the requested source from the audio-out entry (Video, else Audio) and from the "audio"
    /// entry (Audio, else Video). Video wins unless it is empty or unchanged while audio differs.
    /// The chosen source is sent to the SDK, recorded as the active route, and reported through
    /// onUpdate.
    /// </summary>
    private void mediaRoute(Dictionary<string, SOLNOTECMediaDeviceActiveRoute> value)
    {
      onConsole?.Invoke($"mediaRoute(active-item-count:{value?.Count ?? 0})");
      if (value == null)
        return;
      var videoRoute = value.TryGetValue(Connectors.AudioOut, out SOLNOTECMediaDeviceActiveRoute routeVideo) && routeVideo != null
        ? (!string.IsNullOrEmpty(routeVideo.Video) ? routeVideo.Video : routeVideo.Audio)
        : null;
      var audioRoute = value.TryGetValue("audio", out SOLNOTECMediaDeviceActiveRoute routeAudio) && routeAudio != null
        ? (!string.IsNullOrEmpty(routeAudio.Audio) ? routeAudio.Audio : routeAudio.Video)
        : null;
      string current;
      lock (padlock)
        current = mediaVideoRoute();
      var change = string.IsNullOrEmpty(videoRoute) ? audioRoute : videoRoute;
      // Worked example: current is "hdmi1" and the request has audio-out Video "hdmi1" with
      // "audio" Audio "app2". The video side is unchanged, so "app2" is chosen and an audio-only
      // change still switches the source.
      if (!string.IsNullOrEmpty(videoRoute) && !string.IsNullOrEmpty(audioRoute) && videoRoute == current && audioRoute != current)
        change = audioRoute;
      onConsole?.Invoke($"route [video:{videoRoute},audio:{audioRoute},current:{current},change:{change}]");
      // Ignores empty choices, identifiers with no node and the two sink nodes, which cannot be
      // sources.
      if (string.IsNullOrEmpty(change) || media.nodes == null || !media.nodes.ContainsKey(change) || change == Connectors.AudioOut || change == "audio")
        return;
      if (change == "tv")
        tvSDK.watchInput(cTVUri);
      else
      {
        string app;
        if (change.StartsWith("hdmi", StringComparison.Ordinal))
        {
          // "hdmi3" yields 3. A non-numeric suffix drops the request before anything is recorded.
          if (!int.TryParse(change.Substring(4), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int input))
            return;
          tvSDK.watchInput(hdmiUri(input));
        }
        else if (mediaApp(change, out app))
          tvSDK.launchApp(app);
        else
          return; // Refuse unsupportable change.
      }
      // The route is recorded only after the SDK call has been issued, and only for a tuner, HDMI
      // or known app target.
      lock (padlock)
        mediaRouteVideo(change);
      tvSDK.onUpdate?.Invoke(this);
    }
    private void powerOn()
    {
      tvSDK.setPower(true);
    }
    private void powerOff()
    {
      tvSDK.setPower(false);
    }
    private void powerToggle()
    {
      // Uses the cached state, so any state other than On turns the set on.
      tvSDK.setPower(power.state != SOLNOTECDevicePowerState.On);
    }
    private void audioRaise(SOLNOTECCommandFunction f)
    {
      key(Keys.raise, f);
    }
    private void audioLower(SOLNOTECCommandFunction f)
    {
      key(Keys.lower, f);
    }
    private void audioSetRelative(double relative)
    {
      tvSDK.setVolume(toLevel(relative));
    }
    private void audioMute()
    {
      tvSDK.setMute(true);
    }
    private void audioUnmute()
    {
      tvSDK.setMute(false);
    }
    private void audioToggleMute()
    {
      // Sends the inverse of the cached mute state.
      tvSDK.setMute(!audio.isMuted);
    }
    private void keypadNumber(long number, SOLNOTECCommandFunction f)
    {
      // Only single digits 0 to 9 are sent, as "n0" to "n9". Other numbers are ignored. This calls
      // the SDK directly, so no volume refresh follows.
      if (0 <= number && number <= 9)
        tvSDK.key($"n{number}", f);
    }
  }
}
