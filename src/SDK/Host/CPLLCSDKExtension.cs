/*
 * Provides the shared host base that a device-specific driver extension derives from. It sets up
 * licensing, a debug switch and a background linker. It also routes each data-driven configuration
 * step through the base class before running the license key, a wrapped SDK device or a custom
 * apply action. The subclass constructor passes the device and settings in, then chooses one of
 * two paths: useWrapper for a device that implements both wrapper interfaces, or useApply for its
 * own apply and update actions. Errors gathered in eDict gate every later stage of an apply pass.
 * Retry markers are stripped from eDict before the result is returned.
 */
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.License;
using SOLNOTEC.SDK.EntityModel;
using SOLNOTEC.SDK.Extension;
using SOLNOTEC.Support;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace SOLNOTEC.SDK.Host {
	/// <summary>
	/// Derived classes supply the device, settings and module name through the protected
	/// constructor; nothing else creates this class directly.
	/// </summary>
	public class CPLLCSDKExtension : CPLLCSDKExtensionBase {
		// Licensing, Debugging, Hooks
		private bool washooks = true;
		/// <summary>
		/// Stays null when the executing assembly is the license manager, because establishLicense
		/// returns before creating a key.
		/// </summary>
		private LicenseKey licenseKey_;
		internal LicenseKey licenseKey() { return licenseKey_; }
		internal void licenseKey(LicenseKey value) { licenseKey_ = value; }
		/// <summary>
		/// Created in the constructor before onConsole is pointed at logDebug, so logger() and
		/// logDebug both depend on that order.
		/// </summary>
		private SOLNOTECDebugSwitch debugSwitch_;
		internal SOLNOTECDebugSwitch debugSwitch() { return debugSwitch_; }
		internal void debugSwitch(SOLNOTECDebugSwitch value) { debugSwitch_ = value; }
		internal SOLNOTECLogger logger() { return debugSwitch().Logger; }
		private bool isLicenseManager_;
		public bool isLicenseManager { get { return isLicenseManager_; } }
		private void setLicenseManager(bool value) { isLicenseManager_ = value; }
		/// <summary>
		/// Set from nativePools(args), which returns false for any argument, so this flag reads
		/// false.
		/// </summary>
		private bool useNativePools_;
		public bool useNativePools { get { return useNativePools_; } }
		private void setNativePools(bool value) { useNativePools_ = value; }

		// Linking
		private readonly CPLLCSDKLinker linker;

		// Configuration Steps
		private bool isApplyingConfigurationItems;

		// Wrappers
		private ICPLLCDevice wrapper;
		/// <summary>
		/// Holds the same object as wrapper (useWrapper's type constraint requires both
		/// interfaces), kept under the extension-interface type so the establish and update calls
		/// need no cast.
		/// </summary>
		private ICPLLCDeviceExtension wrapperEx;
		private bool useWrapper_ = false;

		// Applying
		private Action applyFunc;
		/// <summary>
		/// When set, onUpdate runs this instead of the wrapper or base update; applyFunc runs at
		/// the end of a clean Apply pass.
		/// </summary>
		private Action updateFunc;

		/// <summary>
		/// Each step inside the try depends on the one before it: the debug switch must exist
		/// before isTesting and logDebug can read it, and Settings must be assigned before license
		/// and UI setup read it. Any exception skips the remaining steps and is only reported.
		/// </summary>
		protected CPLLCSDKExtension(DriverControllerCreationArgs args, DriverImplementationResources resources,
			SOLNOTECBaseDevice device, CPLLCSDKDeviceSettings settings, string module) :
			base(args, resources, "SOLNOTEC.SDK.Host.CPLLCSDKExtension.") {

			// Assigned outside the try so the registration happens even if setup later fails;
			// Dispose undoes it with SOLNOTECPolling.release(this).
			SOLNOTECPolling.ambient = this;
			linker = new CPLLCSDKLinker(this, "SOLNOTEC.SDK.Host.CPLLCSDKExtension.linker.", module);
			// Passes the Console method rather than the current delegate, so the linker reads
			// onConsole at call time and picks up the logDebug assignment made a few lines later.
			linker.console = Console;
			linker.onException = onException;

			try {
				Entity = this;
				Base = this;
				this.Device = device;
				Settings = settings;
				_module = module;
				setNativePools(nativePools(args));
				debugSwitch(new SOLNOTECDebugSwitch(Assembly.GetExecutingAssembly(), module, CPLLCIO.isTesting()));
				onConsole = logDebug;
				isTesting = debugSwitch().isOn;
				Settings.isTesting = isTesting;
				// Drops the property UI entries when the settings declare no UI.
				if (!Settings.hasUi) { removePropertiesUI(); }
				onConsole?.Invoke(string.Format("SOLNOTEC.SDK.Host.CPLLCSDKExtension.isTesting", isTesting));
				// License comes before debugging, so the license log line only reaches onConsole,
				// which at this point already routes to logDebug.
				establishLicense();
				establishDebugging();
			}
			catch (Exception ex) {
				onException("SOLNOTEC.SDK.Host.CPLLCSDKExtension.ex", ex);
			}
		}
		public override void Dispose() {

			onConsole?.Invoke("SOLNOTEC.SDK.Host.CPLLCSDKExtension.Dispose");

			// If we are NOT presenting the licensing module, then dispose of the one we created.
			licenseKey()?.Dispose();

			// If we are presenting the debugging, then dispose of one we created.
			debugSwitch()?.Dispose();

			// If we started a stopwatch, stop it...
			nd?.stopSavedLater();

			// The linker is disposed only after nd stops its pending save. The polling
			// registration from the constructor is released before base.Dispose.
			linker.Dispose();
			SOLNOTECPolling.release(this);
			base.Dispose();
		}

		#region common package

		/// <summary>
		/// Thin forwarders that let subclasses drive the linker, such as starting a keyed
		/// background link, without holding a reference to it.
		/// </summary>
		protected string linkedKey { get { return linker.linkedKey; } }
		protected void linkAgain(Action link) { linker.linkAgain(link); }
		protected void linkDone() { linker.linkDone(); }
		protected void linkInBackground(string key, Action link) { linker.linkInBackground(key, link); }

		#endregion // common package

		protected void establishDebugging() {
			onConsole?.Invoke("SOLNOTEC.SDK.Host.CPLLCSDKExtension.establishDebugging");
			debugSwitch().onException = onException;
			debugSwitch().onConsole = isTesting ? toConsole : null;
			// The incoming flag is overwritten with the switch's current state. isTesting,
			// Settings, the switch console, the nd console and the subclass hook then all follow
			// that one value.
			debugSwitch().onChanged = isOn => {
				isOn = debugSwitch().isOn;
				isTesting = isOn;
				Settings.isTesting = isOn;
				debugSwitch().onConsole = isOn ? toConsole : null;
				onConsole?.Invoke(string.Format("SOLNOTEC.SDK.Host.CPLLCSDKExtension.onChanged", isOn, nd != null));
				if(nd != null) { nd.onConsole = isOn ? toConsole : null; }
				debuggingChanged(isOn);
			};
			// Debug also counts as on when the platform's init logger reports DebugEnabled; a
			// missing Resources or logger yields false.
			debugSwitch().alsoOn = () => { return Resources?.InitLogger?.DebugEnabled ?? false; };
			// Start is called only after every callback above is assigned.
			debugSwitch().Start();
		}

		/// <summary>
		/// Override hook called on each debug toggle; the base does nothing.
		/// </summary>
		public virtual void debuggingChanged(bool on) { }

		protected void establishLicense() {

			string key = Assembly.GetExecutingAssembly().GetName().Name;
			// The license manager assembly is recognised purely by its assembly name being exactly
			// "License".
			setLicenseManager(key == "License");
			onConsole?.Invoke(string.Format("SOLNOTEC.SDK.Host.CPLLCSDKExtension.establishLicense", key, isLicenseManager));

			// If we are presenting the license manager, then set licensed to true
			// and return...
			if (isLicenseManager) {
				isLicensed = true; return;
			}

			// The key is built from this assembly and the stored license ID and bundle. isLicensed
			// then takes its initial value straight from the key.
			licenseKey(new LicenseKey(Assembly.GetExecutingAssembly(), 7200));
			licenseKey().setID(Settings.licenseKey);
			licenseKey().setBundle(Settings.licenseBundle);
			isLicensed = licenseKey().isLicensed;

			licenseKey().onLicensed = () => {
				onConsole?.Invoke(string.Format("SOLNOTEC.SDK.Host.CPLLCSDKExtension.anonymous", licenseKey().isLicensed, isLicensed));
				// Only a real change acts. For example, if isLicensed is false and the key now
				// reports true, isLicensed becomes true, onIsLicensed runs, then
				// licenseStateChanged(true); a repeat notice with the same state returns here.
				if (isLicensed == licenseKey().isLicensed) { return; }
				isLicensed = licenseKey().isLicensed;
				if (isLicensed) { onIsLicensed(); } else { onLicenseExpired(); }
				licenseStateChanged(isLicensed);
			};

		}

		public override void onEnd(bool reset) {
			onConsole?.Invoke(string.Format("SOLNOTEC.SDK.Host.CPLLCSDKExtension.onEnd", reset, isLicensed));
			base.onEnd(reset);
			// Re-asserts expiry at the end of every pass while unlicensed, after the base has
			// finished its own end handling.
			if (!isLicensed) { onLicenseExpired(); }
		}

		protected override ConfigurationItemErrors ApplyConfigurationItems(
			DataDrivenConfigurationController.ApplyConfigurationAction action,
			string stepId,
			IDictionary<string,DriverEntityValue?> values) {

			onConsole?.Invoke(string.Format("SOLNOTEC.SDK.Host.CPLLCSDKExtension.ApplyConfigurationItems", action, stepId));

			// Computed before washooks is cleared below, so only the first Apply pass that reaches
			// this point sees true; retry markers are stripped from the result only on that pass.
			isApplyingConfigurationItems =
				washooks && action == DataDrivenConfigurationController.ApplyConfigurationAction.Apply;

			// Validate passes and the additional-properties step leave washooks untouched; any
			// other action or step clears it for good.
			if (action != DataDrivenConfigurationController.ApplyConfigurationAction.Validate
				&& stepId != "UI_additionalProperties") {
				washooks = false;
			}

			// Returning null reports no errors for this step and skips the base apply entirely.
			if (stepId == "UI_additionalProperties") { return null; }

			// The catch filter below only handles exceptions when a wrapper or apply action is
			// configured; otherwise they reach the caller.
			try {
				base.ApplyConfigurationItems(action, stepId, values);

				// The license key is applied only on an error-free pass and never for the license
				// manager, where licenseKey() would be null. A new value is read from nd only when
				// the UI_keyLicense attribute exists and has changed.
				if (eDict.Count == 0 && !isLicenseManager) {
					bool
					haskl = Attributes.ContainsKey("UI_keyLicense");
					bool
					keychg = haskl && Attributes["UI_keyLicense"].Changed;
					if (keychg) { _licenseKey = nd.getString("UI_keyLicense"); }
					licenseKey().applyKey(haskl, keychg, _licenseKey);
				}

				// The wrapper path and the applyFunc path are independent checks, so a subclass
				// that sets both runs both.
				if (useWrapper_ && eDict.Count == 0) { applyWrapper(true); }

				if(applyFunc != null && eDict.Count == 0) {
					applyFunc.Invoke(); onEnd();
				}

			}
			catch (Exception eX) when (useWrapper_ || applyFunc != null) {
				onException("SOLNOTEC.SDK.Host.CPLLCSDKExtension.eX", eX);
			}

			onConsole?.Invoke("SOLNOTEC.SDK.Host.CPLLCSDKExtension.handleApplyConfigurationItemsReturn");

			return handleApplyConfigurationItemsReturn();
		}

		/// <summary>
		/// Stores the device even when apply is false. onInitialize and onUpdate then still
		/// delegate to it, but ApplyConfigurationItems will not call applyWrapper.
		/// </summary>
		protected void useWrapper<T>(T sdk, bool apply = true)
			where T : ICPLLCDevice, ICPLLCDeviceExtension {

			onConsole?.Invoke(string.Format("SOLNOTEC.SDK.Host.CPLLCSDKExtension.useWrapper", sdk != null, apply));

			wrapper = sdk;
			wrapperEx = sdk;
			useWrapper_ = apply && sdk != null;

		}

		/// <summary>
		/// Returns true only when the whole sequence ran. beforeEnd runs after the
		/// definition-changed event and before onEnd. A null wrapper or any exception returns
		/// false.
		/// </summary>
		protected bool applyWrapper(bool retrieve = true, Action beforeEnd = null) {

			onConsole?.Invoke(string.Format("SOLNOTEC.SDK.Host.CPLLCSDKExtension.applyWrapper", wrapper != null, retrieve, beforeEnd != null));

			if (wrapper == null) { return false; }

			try {

				// Passing false skips re-reading attributes, for callers whose attributes are
				// already current.
				if (retrieve) { wrapper.RetrieveAttributes(); }
				wrapperEx.establishActions();
				wrapperEx.establishEvents();
				wrapperEx.handleInitialization();
				RaiseDefinitionChangedEvent();

				if (beforeEnd != null) { beforeEnd.Invoke(); }

				onEnd();
				return true;
			}

			catch (Exception ex) {
				onException("SOLNOTEC.SDK.Host.CPLLCSDKExtension.ex", ex);
			}

			return false;
		}

		protected bool isLinkStep(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId) {
			onConsole?.Invoke(string.Format("SOLNOTEC.SDK.Host.CPLLCSDKExtension.isLinkStep", action, stepId));
			return isStep(action, stepId, "SOLNOTEC.SDK.Host.CPLLCSDKExtension.isLinkStep");
		}

		protected bool isTcpStep(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId) {
			onConsole?.Invoke(string.Format("SOLNOTEC.SDK.Host.CPLLCSDKExtension.isTcpStep", action, stepId));
			return isStep(action, stepId, "SOLNOTEC.SDK.Host.CPLLCSDKExtension.isTcpStep");
		}

		protected bool isSerialStep(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId) {
			onConsole?.Invoke(string.Format("SOLNOTEC.SDK.Host.CPLLCSDKExtension.isSerialStep", action, stepId));
			return isStep(action, stepId, "SOLNOTEC.SDK.Host.CPLLCSDKExtension.isSerialStep");
		}

		/// <summary>
		/// True for every Apply, but for Update only when the step ID matches. For example, an
		/// Update whose step ID is the TCP step makes isTcpStep true and isLinkStep false.
		/// </summary>
		private static bool isStep(
			DataDrivenConfigurationController.ApplyConfigurationAction action,
			string stepId, string step) {
			return
				action == DataDrivenConfigurationController.ApplyConfigurationAction.Apply ||
				(action == DataDrivenConfigurationController.ApplyConfigurationAction.Update && stepId == step)
				;
		}

		/// <summary>
		/// Passing null for either argument turns that path off again.
		/// </summary>
		protected void useApply(Action steps, Action update = null) {
			onConsole?.Invoke(string.Format("SOLNOTEC.SDK.Host.CPLLCSDKExtension.useApply", steps != null, update != null));
			applyFunc = steps;
			updateFunc = update;
		}

		/// <summary>
		/// A wrapped device takes over UI initialisation completely; the base version runs only
		/// without one.
		/// </summary>
		public override void onInitialize() {
			onConsole?.Invoke(string.Format("SOLNOTEC.SDK.Host.CPLLCSDKExtension.onInitialize", wrapperEx != null));
			if (wrapperEx == null) { base.onInitialize(); return; }
			wrapperEx.updateUIInitialize();
		}

		public override void onUpdate() {
			onConsole?.Invoke(string.Format("SOLNOTEC.SDK.Host.CPLLCSDKExtension.onUpdate", wrapperEx != null));
			// Precedence is updateFunc, then the wrapper, then the base update.
			if (updateFunc != null) { updateFunc.Invoke(); return; }
			if (wrapperEx == null) { base.onUpdate(); return; }
			wrapperEx.updateUI();
		}

		protected void establishConfiguration(
			DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc func) {

			onConsole?.Invoke("SOLNOTEC.SDK.Host.CPLLCSDKExtension.establishConfiguration");

			// Definition items are filled in before the controller is built from nd.Args, and the
			// same controller is given to nd so its saved-value writes go through it.
			CPLLCIO.fillIn(nd.Args.Definition.Items);
			ConfigurationController = new DelegateDataDrivenConfigurationController(nd.Args, func, null, null);
			nd.ConfigurationController = ConfigurationController;

		}

		public static bool nativePools(DriverControllerCreationArgs args) {
			return false;
		}

		/// <summary>
		/// Hides rather than overrides the base method, so only calls made through this type strip
		/// retry markers.
		/// </summary>
		public new ConfigurationItemErrors handleApplyConfigurationItemsReturn() {

			onConsole?.Invoke(string.Format("SOLNOTEC.SDK.Host.CPLLCSDKExtension.handleApplyConfigurationItemsReturn", isApplyingConfigurationItems));

			// Stripping happens only on the first Apply pass while the linker is retrying, so a
			// link still in progress does not surface as an error.
			if (isApplyingConfigurationItems && linker.isRetrying) {
				// Keys are collected first and removed afterwards, because removing from a
				// Dictionary inside its own foreach throws InvalidOperationException.
				var list = new List<string>();
				foreach (var kvp in eDict) {
					if (kvp.Value == "SOLNOTEC.SDK.Host.CPLLCSDKExtension.retry") {
						list.Add(kvp.Key);
					}
				}
				foreach (var key in list) { eDict.Remove(key); }
				if (list.Count > 0) {
					onConsole?.Invoke("SOLNOTEC.SDK.Host.CPLLCSDKExtension.handleApplyConfigurationItemsReturn.list");
				}
			}

			return base.handleApplyConfigurationItemsReturn();

		}

		/// <summary>
		/// These four helpers log, then pass the shared eDict and nd to the matching CPLLCIO
		/// routine. Whatever it adds to eDict gates later stages and reaches
		/// handleApplyConfigurationItemsReturn.
		/// </summary>
		protected void invalidIPAddress() {
			onConsole?.Invoke("SOLNOTEC.SDK.Host.CPLLCSDKExtension.invalidIPAddress");
			CPLLCIO.invalidIPAddress(eDict, nd);
		}

		protected void invalidUsernamePassword() {
			onConsole?.Invoke("SOLNOTEC.SDK.Host.CPLLCSDKExtension.invalidUsernamePassword");
			CPLLCIO.invalidUsernamePassword(eDict, nd);
		}

		protected void invalidToken() {
			onConsole?.Invoke("SOLNOTEC.SDK.Host.CPLLCSDKExtension.invalidToken");
			CPLLCIO.invalidToken(eDict, nd);
		}

		protected void invalidURL() {
			onConsole?.Invoke("SOLNOTEC.SDK.Host.CPLLCSDKExtension.invalidURL");
			CPLLCIO.invalidURL(eDict, nd);
		}

		// Private Helpers
		private Action<string> Console() { return onConsole; }
		/// <summary>
		/// Sends console text into the debug switch log; relies on debugSwitch already existing,
		/// which the constructor ensures before assigning this.
		/// </summary>
		private void logDebug(string message) { debugSwitch().Log(message); }

	}
}
