/*
 * The configuration definition an extension builds between beginExtension and endExtension: its
 * fields (strings and the polling interval, with defaults and the values the last apply gave) and
 * its saved values, which are kept through the controller's configuration controller so they
 * survive a restart. Errors raised under one key can be tied to the fields that show them.
 */
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;

namespace SOLNOTEC.SDK.Host {
	public class CPLLCSDKAttribute {
		public string Key;
		public string Default;
		public string Value;
		public bool isRequired;
		public bool isSecret;
		/// <summary>True when the last apply gave this field a new value.</summary>
		public bool Changed;
	}

	public class CPLLCSDKNodeDefinition {
		public const int cSaveLaterSeconds = 3;

		public DriverControllerCreationArgs Args;
		public DataDrivenConfigurationController ConfigurationController;
		public Action<string> onConsole;
		public readonly Dictionary<string, CPLLCSDKAttribute> Attributes = new Dictionary<string, CPLLCSDKAttribute>();
		/// <summary>True once the saved values have been read back from the controller.</summary>
		public bool isRestored { get; private set; }

		private readonly object padlock = new object();
		private readonly Dictionary<string, string> saved = new Dictionary<string, string>();
		private readonly Dictionary<string, string[]> errorFields = new Dictionary<string, string[]>();
		private string pollingKey;
		private int pollingMin, pollingMax;
		private Timer saveTimer;

		public CPLLCSDKNodeDefinition(DriverControllerCreationArgs args) {
			Args = args;
		}

		public void addString(string key, string label, string description, string defaultValue, bool isRequired, bool isSecret) {
			onConsole?.Invoke("CPLLCSDKNodeDefinition.addString " + key);
			Attributes[key] = new CPLLCSDKAttribute { Key = key, Default = defaultValue, isRequired = isRequired, isSecret = isSecret };
			define(key, label, description, defaultValue);
		}

		/// <summary>The polling field; a field that is not prompted is kept but not declared.</summary>
		public void addPolling(int defaultSeconds, int min, int max, bool prompt, string label, string key, string description) {
			onConsole?.Invoke("CPLLCSDKNodeDefinition.addPolling " + key);
			pollingKey = key;
			pollingMin = min;
			pollingMax = max;
			Attributes[key] = new CPLLCSDKAttribute { Key = key, Default = defaultSeconds.ToString(CultureInfo.InvariantCulture) };
			if (prompt) { define(key, label, description, Attributes[key].Default); }
		}

		public void addSaved(string key, string defaultValue) {
			lock (padlock) { saved[key] = defaultValue; }
		}

		/// <summary>Errors raised under key are shown on fields.</summary>
		public void errorsOn(string key, string[] fields) {
			errorFields[key] = fields;
			errorKey = key;
		}
		public string errorKey { get; private set; }
		public string[] fieldsFor(string key) {
			return errorFields.TryGetValue(key, out var fields) ? fields : new[] { key };
		}

		/// <summary>Takes the values of a configuration pass; a field not in values keeps its value.</summary>
		public void apply(IDictionary<string, DriverEntityValue?> values) {
			foreach (var a in Attributes.Values) { a.Changed = false; }
			if (values == null) { return; }
			foreach (var kvp in values) {
				if (!Attributes.TryGetValue(kvp.Key, out var a)) { continue; }
				var value = kvp.Value.HasValue ? Convert.ToString(kvp.Value.Value.Value, CultureInfo.InvariantCulture) : null;
				a.Changed = value != a.Value;
				a.Value = value;
			}
		}

		public string getString(string key) {
			return Attributes.TryGetValue(key, out var a) ? a.Value ?? a.Default : null;
		}

		public long getLong(string key) {
			long value;
			if (Attributes.TryGetValue(key, out var a) && (long.TryParse(a.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) || long.TryParse(a.Default, NumberStyles.Integer, CultureInfo.InvariantCulture, out value))) {
				return value;
			}
			return 0;
		}

		/// <summary>The polling field (or key) in seconds, within its range.</summary>
		public int getPollingSeconds(string key) {
			return (int)Math.Max(pollingMin, Math.Min(pollingMax, getLong(key ?? pollingKey)));
		}

		public T getSaved<T>(string key, T defaultValue) {
			lock (padlock) {
				return saved.TryGetValue(key, out var value) && value != null ? (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture) : defaultValue;
			}
		}

		public void storeSaved(string key, object value, DataDrivenConfigurationController controller) {
			onConsole?.Invoke("CPLLCSDKNodeDefinition.storeSaved " + key);
			lock (padlock) {
				saved[key] = Convert.ToString(value, CultureInfo.InvariantCulture);
				controller?.StoreSavedValues(saved);
			}
		}

		/// <summary>Reads the saved values back from the controller when load is set.</summary>
		public void restore(bool load) {
			lock (padlock) {
				if (load && ConfigurationController != null) {
					foreach (var kvp in ConfigurationController.LoadSavedValues()) {
						if (saved.ContainsKey(kvp.Key)) { saved[kvp.Key] = kvp.Value; }
					}
				}
				isRestored = true;
			}
		}

		/// <summary>Writes the saved values to the controller a little later.</summary>
		public void saveLater() {
			lock (padlock) {
				saveTimer?.Dispose();
				saveTimer = new Timer(_ => {
					lock (padlock) { ConfigurationController?.StoreSavedValues(saved); }
				}, null, cSaveLaterSeconds * 1000, Timeout.Infinite);
			}
		}

		public void stopSavedLater() {
			lock (padlock) {
				saveTimer?.Dispose();
				saveTimer = null;
			}
		}

		private void define(string key, string label, string description, string defaultValue) {
			if (Args == null) { return; }
			Args.Definition.Items.RemoveAll(i => i.Id == key);
			Args.Definition.Items.Add(new ConfigurationItem { Id = key, Label = label, Description = description, DefaultValue = defaultValue });
		}
	}
}
