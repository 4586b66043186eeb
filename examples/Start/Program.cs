/*
 * Starts the TV extension as the controller would and drives it from typed commands.
 *
 *   dotnet run --project examples/Start -- [--host 127.0.0.1] [--port 1926] [--pin 1234]
 *       [--polling 30] [--inputs "Cable"] [--apps "Netflix;YouTube"] [--key licence]
 *       [--storage path]
 *
 * Each setting may also come from the environment: TV_HOST, TV_PORT, TV_PIN, TV_POLLING,
 * TV_INPUTS, TV_APPS, TV_LICENSE_KEY, START_STORAGE (default: a file in the temp folder, so saved
 * pairing survives a restart). START_DEBUG=1 turns the controller's init logger debug flag on.
 *
 * Commands: power on|off|toggle, volume up|down|<0..100>, mute, unmute, route tv|hdmiN|appN,
 * key <Name>, pin <digits>, quit. After each change the display's power, volume, mute, active
 * route and availability are printed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.BaseClass.EntityModel;
using SOLNOTEC.BaseClass.EntityModel.AV;
using SOLNOTEC.SDK.EntityModel;
using SOLNOTEC.SDK.EntityModel.AV;
using SOLNOTEC.SDK.Host;
using SOLNOTEC.SDK.Philips.TV;

/// <summary>
/// Builds the extension from command-line and environment settings and applies them as one
/// configuration pass. It then reads commands from standard input until quit or the end of input.
/// Each command except pin becomes a capability call, which is passed through the presented
/// display.
/// </summary>
static class Program
{
	// Every input-name field of the extension carries this key (its name format has no placeholders).
	const string kInputName = "kMoreKeyName";

	/// <summary>
	/// Filled from argv as name/value pairs, with leading dashes stripped, so "--port 1926" and
	/// "port 1926" both set port; a later duplicate overwrites an earlier one.
	/// </summary>
	static readonly Dictionary<string, string> settings = new Dictionary<string, string>();

	/// <summary>
	/// A command-line value wins, then the environment variable, then the fallback; an environment
	/// variable set to an empty string counts as set, because only null falls through to the
	/// fallback.
	/// </summary>
	static string setting(string name, string env, string fallback)
	{
		return settings.TryGetValue(name, out var value) ? value : Environment.GetEnvironmentVariable(env) ?? fallback;
	}

	static int Main(string[] argv)
	{
		for (var i = 0; i + 1 < argv.Length; i += 2)
			settings[argv[i].TrimStart('-')] = argv[i + 1];

		var args = new DriverControllerCreationArgs
		{
			ControllerId = "start",
			StoragePath = setting("storage", "START_STORAGE", Path.Combine(Path.GetTempPath(), "solnotec-start", "saved.json"))
		};
		// Debug is on only for the exact text 1; a value such as true leaves it off.
		var resources = new DriverImplementationResources { InitLogger = new DriverLogger { DebugEnabled = setting("debug", "START_DEBUG", "0") == "1" } };

		using var extension = new Extension(args, resources);
		// print ignores anything but a flat-panel display, so other presented devices print
		// nothing.
		extension.onPresented = device => print(device);

		// Kept for the whole run and reapplied whole by the pin command, so changing the pin
		// resends every other field unchanged; unset fields fall back to an empty pin, inputs and
		// licence key, 30 seconds polling and Netflix;YouTube.
		var values = new Dictionary<string, DriverEntityValue?>
		{
			[CPLLCSDKExtensionBase.kHost] = new DriverEntityValue(setting("host", "TV_HOST", "127.0.0.1")),
			[CPLLCSDKExtensionBase.kPort] = new DriverEntityValue(setting("port", "TV_PORT", "1926")),
			[Extension.kPassword] = new DriverEntityValue(setting("pin", "TV_PIN", string.Empty)),
			["POLL_pollingSeconds"] = new DriverEntityValue(setting("polling", "TV_POLLING", "30")),
			[kInputName] = new DriverEntityValue(setting("inputs", "TV_INPUTS", string.Empty)),
			[Extension.kMoreKeys] = new DriverEntityValue(setting("apps", "TV_APPS", "Netflix;YouTube")),
			[CPLLCSDKExtensionBase.kKeyLicense] = new DriverEntityValue(setting("key", "TV_LICENSE_KEY", string.Empty))
		};
		apply(extension, values);

		string line;
		// ReadLine returns null at the end of input, which ends the loop just as quit does.
		while ((line = Console.ReadLine()) != null)
		{
			// Splits into at most two parts, so the argument keeps its inner spaces; it is trimmed
			// on its own below because it can keep a leading space when words are separated by
			// several spaces.
			var words = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
			if (words.Length == 0)
				continue;
			// Only the verb is lower-cased; the power argument is compared as typed, so "power On"
			// is not understood.
			var verb = words[0].ToLowerInvariant();
			var arg = words.Length > 1 ? words[1].Trim() : string.Empty;
			if (verb == "quit")
				break;
			// The pairing code is a configuration field, so pin goes through a new apply rather
			// than through the display.
			if (verb == "pin")
			{
				values[Extension.kPassword] = new DriverEntityValue(arg);
				apply(extension, values);
				continue;
			}
			// Read on every command rather than once, so a device presented after a later apply is
			// used; null when nothing suitable is presented, and the command is then reported as
			// not passed on.
			var display = extension.Presented as CPLLCSDKDeviceFlatPanelDisplay;
			var call = command(verb, arg);
			// null means an unknown verb or a bad argument, such as "volume 150". request returns
			// false while unlicensed or disposed, and also when the call throws. That happens, for
			// instance, when it touches a capability the device never set, since most capability
			// fields start as null.
			if (call == null)
				Console.WriteLine("? power on|off|toggle, volume up|down|<0..100>, mute, unmute, route tv|hdmiN|appN, key <Name>, pin <digits>, quit");
			else if (display == null || !display.request(call))
				Console.WriteLine("not passed on");
		}
		return 0;
	}

	/// <summary>
	/// Applies all values in the UI_properties group and prints either applied or one line per
	/// error. The presented device is printed in both cases.
	/// </summary>
	static void apply(Extension extension, IDictionary<string, DriverEntityValue?> values)
	{
		var errors = extension.ConfigurationController.ApplyConfigurationItemValues(DataDrivenConfigurationController.ApplyConfigurationAction.Apply, "UI_properties", values);
		if (errors == null || errors.Count == 0)
			Console.WriteLine("applied");
		// A null result becomes an empty collection, so nothing more is printed.
		foreach (var kvp in errors ?? new ConfigurationItemErrors())
			Console.WriteLine($"error {kvp.Key}: {kvp.Value}");
		print(extension.Presented);
	}

	/// <summary>
	/// volume shows -1 when the display has no audio level, and route shows - when no audio-out
	/// route is active.
	/// </summary>
	static void print(ICPLLCDevice device)
	{
		if (device is CPLLCSDKDeviceFlatPanelDisplay d)
			Console.WriteLine($"power={d.power} volume={d.volume} muted={d.isMuted} route={d.route ?? "-"} available={d.isAvailable}");
	}

	/// <summary>
	/// Returns a deferred call on the capabilities, for the display's request to run later. It
	/// returns null for anything not understood, so nothing is sent.
	/// </summary>
	static Action<SOLNOTECDeviceCapabilities> command(string verb, string arg)
	{
		var press = SOLNOTECCommandFunction.Press;
		switch (verb)
		{
			case "power":
				// The argument must be exactly on, off or toggle in lower case; anything else
				// gives null.
				return arg == "on" ? c => c.devicePower.onOn() : arg == "off" ? c => c.devicePower.onOff() : arg == "toggle" ? c => c.devicePower.onToggle() : null;
			case "volume":
				if (arg == "up")
					return c => c.audioLevel.onRaise(press);
				if (arg == "down")
					return c => c.audioLevel.onLower(press);
				// A whole number from 0 to 100 is scaled to the 0..1 relative range: "volume 35"
				// calls onSetRelative(0.35). Values such as -5, 101 or loud give null.
				return int.TryParse(arg, NumberStyles.Integer, CultureInfo.InvariantCulture, out var level) && level >= 0 && level <= 100
					? c => c.audioLevel.onSetRelative(level / 100.0) : null;
			case "mute":
				return c => c.audioLevel.onMute();
			case "unmute":
				return c => c.audioLevel.onUnmute();
			case "route":
				// Any non-empty argument is sent unchecked as both the video and the audio source
				// of the audio-out connector; it is the same key the display reads its route from.
				return arg == string.Empty ? null : c => c.mediaDevice.onRoute(new Dictionary<string, SOLNOTECMediaDeviceActiveRoute>
				{
					[Connectors.AudioOut] = new SOLNOTECMediaDeviceActiveRoute { Video = arg, Audio = arg }
				});
			case "key":
				// Lower-cased here, so key names match whatever their case.
				return key(arg.ToLowerInvariant());
		}
		return null;
	}

	/// <summary>
	/// A single digit becomes a numeric key press with that digit's value; each listed name maps to
	/// one button press, and any other name gives null.
	/// </summary>
	static Action<SOLNOTECDeviceCapabilities> key(string name)
	{
		var press = SOLNOTECCommandFunction.Press;
		// Subtracting '0' turns the digit character into its number: '7' - '0' = 7.
		if (name.Length == 1 && char.IsDigit(name[0]))
			return c => c.numericKeypad.onNumber(name[0] - '0', press);
		switch (name)
		{
			case "up": return c => c.menuButton.onUp(press);
			case "down": return c => c.menuButton.onDown(press);
			case "left": return c => c.menuButton.onLeft(press);
			case "right": return c => c.menuButton.onRight(press);
			case "select": return c => c.menuButton.onSelect(press);
			case "back": return c => c.menuButton.onBack(press);
			case "home": return c => c.menuButton.onHome(press);
			case "info": return c => c.menuButton.onInfo(press);
			case "options": return c => c.menuButton.onOptions(press);
			case "settings": return c => c.menuButton.onSettings(press);
			case "search": return c => c.menuButton.onSearch(press);
			case "period": return c => c.numericKeypad.onPeriod(press);
			case "enter": return c => c.numericKeypad.onEnter(press);
			case "channelup": return c => c.mediaChannel.onUp(press);
			case "channeldown": return c => c.mediaChannel.onDown(press);
			case "subtitle": return c => c.mediaMenuButton.onSubtitle(press);
			case "red": return c => c.mediaMenuButton.onColorButtonRed(press);
			case "green": return c => c.mediaMenuButton.onColorButtonGreen(press);
			case "yellow": return c => c.mediaMenuButton.onColorButtonYellow(press);
			case "blue": return c => c.mediaMenuButton.onColorButtonBlue(press);
			case "play": return c => c.mediaPlayback.onPlay(press);
			case "pause": return c => c.mediaPlayback.onPause(press);
			case "playpause": return c => c.mediaPlayback.onTogglePlayPause(press);
			case "stop": return c => c.mediaPlayback.onStop(press);
			case "next": return c => c.mediaPlayback.onNext(press);
			case "previous": return c => c.mediaPlayback.onPrevious(press);
			case "forward": return c => c.mediaPlayback.onForwardScan(press);
			case "reverse": return c => c.mediaPlayback.onReverseScan(press);
			case "record": return c => c.mediaPlayback.onRecord(press);
		}
		return null;
	}
}
