/*
 * The host base of a driver extension: it holds what the controller gave the driver (creation
 * arguments, resources), the device and its settings, the configuration definition (nd) built
 * between beginExtension and endExtension, the errors of the configuration pass in progress
 * (eDict) and the licence state. A configuration pass takes the values into nd and checks the host
 * prompt; the errors go back to the controller by field. Devices present their state to the
 * controller through present, which keeps the latest and raises onPresented.
 */
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.SimplSharp;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.EntityModel;
using SOLNOTEC.SDK.Extension;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace SOLNOTEC.SDK.Host {
	public class CPLLCSDKExtensionBase : ICPLLCOwner, IDisposable {
		public const string kHost = "TCP_host";
		public const string kPort = "TCP_port";
		public const string kKeyLicense = "UI_keyLicense";

		public object Entity;
		public object Base;
		public SOLNOTECBaseDevice Device { get; protected set; }
		public CPLLCSDKDeviceSettings Settings { get; protected set; }
		protected string _module;
		public string ControllerId { get { return Args?.ControllerId; } }
		public bool isTesting { get; protected set; }
		public Action<string> onConsole;
		public DriverImplementationResources Resources { get; private set; }
		public DriverControllerCreationArgs Args { get; private set; }
		public CPLLCSDKNodeDefinition nd { get; private set; }
		public Dictionary<string, string> eDict { get; } = new Dictionary<string, string>();
		public Dictionary<string, CPLLCSDKAttribute> Attributes { get { return nd?.Attributes; } }
		protected string _licenseKey = string.Empty;
		public bool isLicensed { get; protected set; }
		public DataDrivenConfigurationController ConfigurationController { get; protected set; }
		/// <summary>The device last presented, and the controller's hook for each presentation.</summary>
		public ICPLLCDevice Presented { get; private set; }
		public Action<ICPLLCDevice> onPresented;
		public event Action DefinitionChanged;

		private readonly string prefix;
		private bool propertiesUI = true;
		private bool restoreSaved;
		private bool initialized;

		public CPLLCSDKExtensionBase(DriverControllerCreationArgs args, DriverImplementationResources resources, string prefix) {
			Args = args;
			Resources = resources;
			this.prefix = prefix;
		}

		public virtual void Dispose() {
			onConsole?.Invoke(prefix + "Dispose");
			onPresented = null;
		}

		public void toConsole(string message) {
			CrestronConsole.PrintLine(message);
		}

		public void onException(string where, Exception ex) {
			CrestronConsole.PrintLine(string.Format(CultureInfo.InvariantCulture, "{0} exception {1}: {2}", _module, where, ex));
		}

		public void onErrorLog(string message) {
			CrestronConsole.PrintLine(string.Format(CultureInfo.InvariantCulture, "{0} error: {1}", _module, message));
		}

		public void present(ICPLLCDevice device) {
			Presented = device;
			onPresented?.Invoke(device);
		}

		protected void onIsLicensed() {
			onConsole?.Invoke(prefix + "onIsLicensed");
		}

		protected void onLicenseExpired() {
			onErrorLog("Licence expired");
			if (Device != null) { Device.isAvailable = false; }
		}

		public virtual void licenseStateChanged(bool state) { }

		public void onEnd() { onEnd(false); }

		/// <summary>Ends a configuration pass: the first (or a reset) initialises, every one updates.</summary>
		public virtual void onEnd(bool reset) {
			onConsole?.Invoke(prefix + "onEnd");
			if (reset || !initialized) {
				initialized = true;
				onInitialize();
			}
			onUpdate();
		}

		public virtual void onInitialize() { }

		public virtual void onUpdate() { }

		protected void removePropertiesUI() {
			propertiesUI = false;
			if (nd != null) {
				nd.Attributes.Remove(kKeyLicense);
				Args?.Definition.Items.RemoveAll(i => i.Id == kKeyLicense);
			}
		}

		protected void RaiseDefinitionChangedEvent() {
			DefinitionChanged?.Invoke();
		}

		/// <summary>Starts the definition; keyField adds the licence key field, restore reads the saved values back at endExtension.</summary>
		protected void beginExtension(bool keyField, bool restore) {
			nd = new CPLLCSDKNodeDefinition(Args) { onConsole = isTesting ? toConsole : null };
			restoreSaved = restore;
			if (keyField && propertiesUI) {
				nd.addString(kKeyLicense, "Licence key", "Licence key", string.Empty, false, true);
			}
		}

		protected void standardPromptsExtension() {
			if (!Settings.isTcp) { return; }
			nd.addString(kHost, "Host", "IP address or host name", Settings.defHost, true, false);
			nd.addString(kPort, "Port", "Port", Settings.defPort.ToString(CultureInfo.InvariantCulture), true, false);
		}

		protected void endExtension(DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc func) {
			CPLLCIO.fillIn(nd.Args.Definition.Items);
			ConfigurationController = new DelegateDataDrivenConfigurationController(nd.Args, func, null, null);
			nd.ConfigurationController = ConfigurationController;
			nd.restore(restoreSaved);
		}

		protected virtual ConfigurationItemErrors ApplyConfigurationItems(
			DataDrivenConfigurationController.ApplyConfigurationAction action,
			string stepId,
			IDictionary<string, DriverEntityValue?> values) {

			onConsole?.Invoke(prefix + "ApplyConfigurationItems " + action + " " + stepId);
			eDict.Clear();
			nd.apply(values);
			if (Settings.isTcp && nd.Attributes.ContainsKey(kHost)) {
				var host = (nd.getString(kHost) ?? string.Empty).Trim();
				if (host == string.Empty || Uri.CheckHostName(host) == UriHostNameType.Unknown) { CPLLCIO.invalidIPAddress(eDict, nd); }
			}
			return handleApplyConfigurationItemsReturn();
		}

		/// <summary>The errors of this pass by field, or null when there are none.</summary>
		public ConfigurationItemErrors handleApplyConfigurationItemsReturn() {
			if (eDict.Count == 0) { return null; }
			var errors = new ConfigurationItemErrors();
			foreach (var kvp in eDict) {
				foreach (var field in nd?.fieldsFor(kvp.Key) ?? new[] { kvp.Key }) { errors[field] = kvp.Value; }
			}
			return errors;
		}
	}
}
