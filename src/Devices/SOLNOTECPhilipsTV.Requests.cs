/*
 * The requests the public key, setPower, setVolume, setMute, watchInput and launchApp queue. Each
 * posts to the TV's REST path and writes the TV's answer back, so the display shows the new state.
 */
using System;
using System.Globalization;


using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SOLNOTEC.Devices
{
	public partial class SOLNOTECPhilipsTV
	{
		void iKey(string name)
		{
			this.sendKey(name);
		}

		void iRepeatKey(string name)
		{
			if (this.sendKey(name) == false) this.stopRepeat();
		}

		void iPower(bool on)
		{
			if (this.onConsole != null) this.onConsole(string.Format(CultureInfo.InvariantCulture, "SOLNOTECPhilipsTV.iPower {0}", on));

			// Recorded first: if the TV does not answer, iWake and iRefresh turn it on once it wakes.
			if (on == true) lock (this.defineLock) this.powerAt = DateTime.UtcNow;

			if (this.isReachable && this.iPost("powerstate/powerstate", "{\"status\":" + JsonConvert.ToString(on ? "On" : "Standby") + "}"))
			{
				lock (this.defineLock) this.powerAt = DateTime.MinValue;

				if (this.display.powerNow(on) && this.onUpdate != null) this.onUpdate(this.display);
				return;
			}

			if (on == true && this.isReachable == false) this.iWake();
		}

		void iVolume(int level)
		{
			if (this.iPost("audio/volume", "{\"level\":" + level.ToString(CultureInfo.InvariantCulture) + "}")) this.iWriteVolume();
		}

		void iMute(bool on)
		{
			if (this.iPost("audio/volume", "{\"muted\":" + (on ? "true" : "false") + "}")) this.iWriteVolume();
		}

		void iInput(string command)
		{
			if (this.iPost("activities/launch", command)) this.iWriteApp();
		}

		void iLaunch(string name)
		{
			JObject macro = null;
			foreach (var pair in this.apps())
			{
				if (PhilipsDisplay.letters(pair.Key) == PhilipsDisplay.letters(name)) { macro = pair.Value; break; }
			}

			if (macro == null)
			{
				if (this.onConsole != null) this.onConsole("SOLNOTECPhilipsTV.iLaunch NO MACRO " + name);
				return;
			}

			if (this.iPost("activities/launch", macro.ToString(Formatting.None))) this.iWriteApp();
		}
	}
}
