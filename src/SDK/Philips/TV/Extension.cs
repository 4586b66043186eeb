/*
 * Drives a networked television as a flat-panel display. The constructor creates the device and
 * its API client, points the client's pairing, MAC, update and error callbacks at handlers here,
 * and links a display implementation. Each configuration apply runs in stages, each stopped by any
 * entry in eDict. It sets polling, rebuilds the device with custom keys and starts a background
 * link when host or port change. It then walks PIN pairing and raises the definition change.
 * Pairing results, credentials and the MAC are persisted as saved values through nd and cleared
 * when the host changes.
 */
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.BaseClass.EntityModel;
using SOLNOTEC.Devices;
using SOLNOTEC.SDK.EntityModel.AV;
using SOLNOTEC.SDK.Host;
using SOLNOTEC.Support;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SOLNOTEC.SDK.Philips.TV {
	public partial class Extension : CPLLCSDKExtension {

		/// <summary>
		/// Created in the constructor after the first sdk.build; onAdd and onUpdate use ?. because
		/// the API may call them before it exists.
		/// </summary>
		private CPLLCSDKDeviceFlatPanelDisplay implementation;
		private PhilipsDisplay sdk;
		private SOLNOTECPhilipsTV api;
		/// <summary>
		/// Last host/port authority handed to the linker; empty until PasswordOrIP first gets past
		/// its restore check.
		/// </summary>
		private string lastAuthority = string.Empty;
		/// <summary>
		/// Volatile because it is read in onNotPaired, which the API client invokes, while Dispose
		/// sets it.
		/// </summary>
		private volatile bool isDisposed;
		/// <summary>
		/// Handlers are attached to the API before the first build and link, so callbacks raised
		/// during them already land here.
		/// </summary>
		public Extension(DriverControllerCreationArgs args, DriverImplementationResources resources) :
			base(args, resources, DefaultDevice(), DefaultSettings(), "SOLNOTEC.SDK.Philips.TV") {

			try {

				onConsole?.Invoke(string.Format("SOLNOTEC.SDK.Philips.TV.Extension", "SOLNOTEC.SDK.Philips.TV", isTesting));
				sdk = (PhilipsDisplay)Device;
				api = sdk.tv;
				api.setConsole(isTesting ? toConsole : null);
				api.onException = onException;
				api.onError = onApiError;

				api.onAdd = onAdd;
				api.onUpdate = onUpdate;
				api.onNotPaired = onNotPaired;
				api.onPaired = onPaired;
				api.onMac = onMac;

				// Builds with no custom keys so device properties exist before the room node and
				// implementation are set up; ApplyConfigurationItems rebuilds with the configured
				// keys.
				sdk.build(null, null); // temporary to establish device properties...
				sdk.media.nodes["Room"].Entity = ControllerId;
				implementation = new CPLLCSDKDeviceFlatPanelDisplay(this, sdk) {
					onConsole = toConsole,
					onException = onException
				};
				// Attributes and saved slots are registered before Link so the implementation sees
				// the full definition.
				establishExtensionEvents();
				implementation.Link();

			}
			catch (Exception ex) {
				onException("SOLNOTEC.SDK.Philips.TV.Extension.ex", ex);
			}
		}

		public override void Dispose() {
			onConsole?.Invoke("SOLNOTEC.SDK.Philips.TV.Extension.Dispose");
			// Set before the API is disposed, so a late onNotPaired returns instead of writing
			// saved values or requesting a PIN.
			isDisposed = true;
			api?.Dispose();
			implementation?.Dispose();
			base.Dispose();
		}
		public override void debuggingChanged(bool on) {
			onConsole?.Invoke(string.Format("SOLNOTEC.SDK.Philips.TV.Extension.debuggingChanged", "SOLNOTEC.SDK.Philips.TV", on));
			api?.setConsole(on ? toConsole : null);
		}

		/// <summary>
		/// Static because the result is passed to the base constructor before this instance exists.
		/// The device is the API's own display object, so sdk.tv later returns the same client.
		/// </summary>
		private static PhilipsDisplay DefaultDevice() {
			var api = new SOLNOTECPhilipsTV();
			var sdk = api.display;
			sdk.Name = "Philips TV";
			sdk.URL = "46PFL4609/F8";
			sdk.Capabilities.mediaContentContext =
				new SOLNOTECMediaContentContext {
					hasMicrophone = false,
					hasVideoCamera = false,
					videoDisplay = SOLNOTECMediaContentContextSuitability.Primary,
					speaker = SOLNOTECMediaContentContextSuitability.Secondary
				};
			return sdk;
		}
		/// <summary>
		/// Also static for the base constructor call. TCP with an empty default host and port 1926,
		/// no login, actions, events or enable/disable controls.
		/// </summary>
		private static CPLLCSDKDeviceSettings DefaultSettings() {
			return new CPLLCSDKDeviceSettings {
				isExtension = true,
				licenseKey = "PHILIBRIDGE-SOLNOTEC",
				isDevice = false,
				hasActions = false,
				hasEvents = false,
				hasEnableDisable = false,
				useSaveState = false,
				promptPolling = false,
				isTcp = true,
				defHost = string.Empty,
				defPort = SOLNOTECPhilipsTV.cPort,
				hasLogin = false
			};
		}

		public override void licenseStateChanged(bool state) {
			onConsole?.Invoke(string.Format("SOLNOTEC.SDK.Philips.TV.Extension.licenseStateChanged", "SOLNOTEC.SDK.Philips.TV", state));
			api.enabled = state;
			// The device is available only when licensed, reachable and paired. For example,
			// licensed but unpaired gives false.
			sdk.isAvailable = state && api.isReachable && api.isPaired;
			implementation.licenseStateChanged(state);
			implementation.Update();
		}

		/// <summary>
		/// Everything between beginExtension and endExtension becomes part of the configuration
		/// definition; the override below is registered as the apply handler.
		/// </summary>
		private void establishExtensionEvents() {

			onConsole?.Invoke("SOLNOTEC.SDK.Philips.TV.Extension.establishExtensionEvents");

			beginExtension(true, true);
			standardPromptsExtension();

			// UI-linked attributes
			nd.addString(kPassword, "SOLNOTEC.SDK.Philips.TV.Extension.kPassword.label", "SOLNOTEC.SDK.Philips.TV.Extension.kPassword.description2", string.Empty, false, false);
			// Registers the key list field, then five key-name fields: index 0 with its own label,
			// indexes 1 to 4 sharing a formatted one.
			nd.addString(kMoreKeys, "SOLNOTEC.SDK.Philips.TV.Extension.kMoreKeys.label", "SOLNOTEC.SDK.Philips.TV.Extension.kMoreKeys.description", "SOLNOTEC.SDK.Philips.TV.Extension.kMoreKeys.default", false, false);
			nd.addString(kMoreKeyName(0), "SOLNOTEC.SDK.Philips.TV.Extension.kMoreKeyName.label.0", "SOLNOTEC.SDK.Philips.TV.Extension.kMoreKeyName.description.0", string.Empty, false, false);
			for (int i = 1; i <= PhilipsDisplay.cHdmi; i++) {
				nd.addString(kMoreKeyName(i), string.Format("SOLNOTEC.SDK.Philips.TV.Extension.kMoreKeyName.label", i), string.Format("SOLNOTEC.SDK.Philips.TV.Extension.kMoreKeyName.description", i, i), string.Empty, false, false);
			}

			nd.addPolling(30, 30, 3600, false, "SOLNOTEC.SDK.Philips.TV.Extension.addPolling", "POLL_pollingSeconds", null);

			// maintained/persisted values...
			nd.addSaved(kSavedUsername, string.Empty);
			// Four persisted slots: username, password, pairing token and the MAC reported by the
			// set.
			nd.addSaved(kSavedPassword, string.Empty);
			nd.addSaved(kSavedToken, string.Empty);
			nd.addSaved(kSavedOtherKeys, string.Empty);

			// Ties errors under kError to the PIN field.
			nd.errorsOn(kError, new string[] { kPassword });

			endExtension(ApplyConfigurationItems);
		}
		private static string kMoreKeyName(int i) {
			return string.Format("kMoreKeyName", kMoreKeyBase, i);
		}
		/// <summary>
		/// Always returns five entries in field order, with empty strings for blank fields, so a
		/// key's position stays fixed.
		/// </summary>
		private List<string> customKeys() {
			onConsole?.Invoke("customKeys");
			return Enumerable.Range(0, PhilipsDisplay.cHdmi + 1).Select(i => customKey(i)).ToList();
		}
		private List<string> customApps() {
			onConsole?.Invoke("customBgs");
			// Splits on commas and semicolons and keeps the text after the first '|' when present.
			// For example, "A|x;B;C|" gives ["x", "B"], because "C|" leaves an empty string that
			// is dropped.
			return (nd.getString(kMoreKeys) ?? string.Empty).Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries).Select(p => (p.IndexOf('|') == -1) ? p : p.Substring(p.IndexOf('|') + 1)).Where(p => p != string.Empty).ToList();
		}
		protected override ConfigurationItemErrors ApplyConfigurationItems(
			DataDrivenConfigurationController.ApplyConfigurationAction action,
			string stepId,
			IDictionary<string, DriverEntityValue?> values) {

			try {

				onConsole?.Invoke(string.Format("ApplyConfigurationItems", "SOLNOTEC.SDK.Philips.TV", action, stepId));

				// Same early exit as the base, repeated so the polling, build and pair stages
				// never run for this step.
				if (stepId == "UI_additionalProperties") { return null; }

				base.ApplyConfigurationItems(action, stepId, values);

				// Each stage re-checks eDict, so an entry left by an earlier stage, or by the base
				// apply, skips the later ones.
				if (eDict.Count == 0) {
					api.pollingSeconds = nd.getPollingSeconds(null);
					sdk.build(customKeys(), customApps());
					PasswordOrIP();
				}

				// Pair runs after PasswordOrIP so the link to the current host has at least been
				// started.
				if (eDict.Count == 0) { Pair(); }

				if (eDict.Count == 0) {
					RaiseDefinitionChangedEvent();
					implementation.Update();
					onEnd();
					onConsole?.Invoke("ApplyConfigurationItems.done");
				}

			}
			catch (Exception ex) {
				onException("ApplyConfigurationItems.eX", ex);
			}

			return handleApplyConfigurationItemsReturn();
		}

		/// <summary>
		/// Replaces the base precedence: updates always go to the implementation.
		/// </summary>
		public override void onUpdate() {
			onConsole?.Invoke("ApplyConfigurationItems.onUpdate");
			implementation.Update();
		}

		/// <summary>
		/// Starts a background link when the host or port changes. A different host from the last
		/// linked one first clears all four saved values.
		/// </summary>
		private void PasswordOrIP() {

			onConsole?.Invoke("PasswordOrIP");

			string host = (nd.getString(kHost) ?? string.Empty).Trim();
			int port = (int)nd.getLong(kPort);
			string authority = string.Format("PasswordOrIP.authority", host, port);

			// An empty host or an unchanged authority does nothing.
			if (host == string.Empty || authority == lastAuthority) { return; }

			// Returns before lastAuthority is recorded, so the link is attempted again on a later
			// apply once saved values are restored.
			if (!nd.isRestored) {
				onConsole?.Invoke("PasswordOrIP.isRestored");
				return;
			}

			// if the new IP address is different than the previous: clear the password...
			string oldIP = lastAuthority == string.Empty ? string.Empty : lastAuthority.Substring(0, lastAuthority.LastIndexOf(':'));
			// Only a previously linked, different host counts as a change; the first link and a
			// port-only change keep saved values.
			bool reset = oldIP != string.Empty && oldIP != host;
			if (reset) {
				onConsole?.Invoke("PasswordOrIP.reset" + oldIP + "PasswordOrIP.host" + host + "'");
				nd.storeSaved(kSavedUsername, string.Empty, ConfigurationController);
				nd.storeSaved(kSavedPassword, string.Empty, ConfigurationController);
				nd.storeSaved(kSavedToken, string.Empty, ConfigurationController);
				nd.storeSaved(kSavedOtherKeys, string.Empty, ConfigurationController);
			}

			lastAuthority = authority;
			(string username, string password, string otherKeys) vals = (
				username  : reset ? string.Empty : (nd.getSaved<string>(kSavedUsername, string.Empty) ?? string.Empty),
				password  : reset ? string.Empty : (nd.getSaved<string>(kSavedPassword, string.Empty) ?? string.Empty),
				otherKeys : reset ? string.Empty : (nd.getSaved<string>(kSavedOtherKeys, string.Empty) ?? string.Empty)
			);

			// Keyed by authority so the linker tracks this link; the callback re-reads attributes,
			// rebuilds keys, links the TV client and queues a save.
			linkInBackground(authority, () => {
				onConsole?.Invoke("PasswordOrIP.onLink");
				sdk.RetrieveAttributes();
				sdk.build(customKeys(), customApps());
				api.Link(host, port, vals.username, vals.password, vals.otherKeys);
				implementation.Update();
				// maybe after a deferred delay...
				nd.saveLater();
				onConsole?.Invoke("PasswordOrIP.done");
			});
		}

		/// <summary>
		/// Uses the PIN field as a three-way handshake: request a PIN on the set, check the typed
		/// PIN, or wait.
		/// </summary>
		private void Pair() {
			onConsole?.Invoke("Pair");
			string comparePin = (nd.getString(kPassword) ?? string.Empty).Trim();

			// An empty PIN or one equal to the saved token means nothing new to check.
			if (comparePin == string.Empty || comparePin == (nd.getSaved<string>(kSavedToken, string.Empty) ?? string.Empty)) { return; }

			string host = (nd.getString(kHost) ?? string.Empty).Trim();
			// Pairs only when the API already points at the configured host, still needs pairing
			// and is reachable.
			if (
				api.host != host ||
				!api.needsPairing ||
				!api.isReachable
			) {
				onConsole?.Invoke("Pair.done");
				return;
			}

			// No PIN on screen yet: ask the set to show one and mark the token invalid so the user
			// enters it.
			if (!api.isPinShown) {
				onConsole?.Invoke("Pair.request");
				api.requestPin(pinPurpose);
				invalidToken();
				return;
			}

			bool? isAuthorized = api.authorizePin(comparePin, pinPurpose);
			onConsole?.Invoke(string.Format("Pair.isAuthorized", "SOLNOTEC.SDK.Philips.TV", isAuthorized));

			// The accepted PIN becomes the saved token, which the check above uses to skip it on
			// later passes.
			if (isAuthorized == true) {
				nd.storeSaved(kSavedToken, comparePin, ConfigurationController);
				return;
			}

			// A null result means the outcome is still pending; the next apply checks again.
			if (isAuthorized == null) { return; } // signal to wait...

			// A rejected PIN is flagged and a fresh one requested.
			invalidToken();
			api.requestPin(pinPurpose);
		}

		private void onNotPaired() {

			onConsole?.Invoke("onNotPaired");

			// Skips when disposed or when a PIN is already displayed, so repeated notices do not
			// request again.
			if (isDisposed || api.isPinShown) { return; }
			// Clearing the token lets the same PIN in the field be checked again by Pair.
			nd.storeSaved(kSavedToken, string.Empty, ConfigurationController);
			api.requestPin(pinPurpose);
		}

		private void onPaired(string username, string password) {
			onConsole?.Invoke("onPaired" + username);
			nd.storeSaved(kSavedUsername, username, ConfigurationController);
			nd.storeSaved(kSavedPassword, password, ConfigurationController);
		}

		private void onApiError(string message) {
			onErrorLog(message);
		}
		private void onAdd(SOLNOTECBaseDevice device) {
			implementation?.Update();
		}
		private void onUpdate(SOLNOTECBaseDevice device) {
			implementation?.Update();
		}

		/// <summary>
		/// The MAC is stored in the other-keys slot, which a host change clears.
		/// </summary>
		private void onMac(string mac) {
			nd.storeSaved(kSavedOtherKeys, mac, ConfigurationController);
		}

		/// <summary>
		/// Returns a trimmed value, or empty when the field is unset.
		/// </summary>
		private string customKey(int i) {
			return (nd.getString(kMoreKeyName(i)) ?? string.Empty).Trim();
		}

	}
}
