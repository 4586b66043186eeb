/*
 * Presents a flat-panel display to the controller: Update reads power, volume (0..100), mute, the
 * active source of the display's audio-out sink and availability from the device's capabilities,
 * and hands them to the owner when any changed. The controller's requests come back through
 * request, which calls the device's capabilities. While unlicensed the display shows not
 * available and requests are not passed on.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.BaseClass.EntityModel;
using SOLNOTEC.BaseClass.EntityModel.AV;
using SOLNOTEC.SDK.Extension;
using System;

namespace SOLNOTEC.SDK.EntityModel.AV {
	public class CPLLCSDKDeviceFlatPanelDisplay : ICPLLCDevice, IDisposable {
		public Action<string> onConsole;
		public Action<string, Exception> onException;

		private readonly ICPLLCOwner owner;
		private readonly SOLNOTECFlatPanelDisplayDevice device;
		private readonly object padlock = new object();
		private volatile bool licensed;
		private bool linked;
		private bool disposed;

		public bool isAvailable { get; private set; }
		public SOLNOTECDevicePowerState power { get; private set; }
		public int volume { get; private set; } = -1;
		public bool isMuted { get; private set; }
		public string route { get; private set; }

		public CPLLCSDKDeviceFlatPanelDisplay(ICPLLCOwner owner, SOLNOTECFlatPanelDisplayDevice device) {
			this.owner = owner;
			this.device = device;
			licensed = owner.isLicensed;
		}

		public void Link() {
			onConsole?.Invoke("CPLLCSDKDeviceFlatPanelDisplay.Link " + device.Name);
			linked = true;
			Update();
		}

		public void RetrieveAttributes() {
			device.RetrieveAttributes();
			Update();
		}

		public void licenseStateChanged(bool state) {
			onConsole?.Invoke("CPLLCSDKDeviceFlatPanelDisplay.licenseStateChanged " + state);
			licensed = state;
		}

		public void Update() {
			if (!linked || disposed) { return; }
			try {
				var c = device.Capabilities;
				var available = licensed && device.isAvailable;
				var state = c.devicePower?.state ?? SOLNOTECDevicePowerState.Off;
				var level = c.audioLevel == null ? -1 : (int)Math.Round(c.audioLevel.relative * 100);
				var muted = c.audioLevel?.isMuted ?? false;
				SOLNOTECMediaDeviceActiveRoute active = null;
				c.mediaDevice?.activeRoutes?.TryGetValue(Connectors.AudioOut, out active);
				var source = active?.Video;
				lock (padlock) {
					if (available == isAvailable && state == power && level == volume && muted == isMuted && source == route) { return; }
					isAvailable = available;
					power = state;
					volume = level;
					isMuted = muted;
					route = source;
				}
				owner.present(this);
			}
			catch (Exception ex) {
				onException?.Invoke("CPLLCSDKDeviceFlatPanelDisplay.Update", ex);
			}
		}

		/// <summary>Passes a controller request to the device's capabilities; false when it is not passed on.</summary>
		public bool request(Action<SOLNOTECDeviceCapabilities> call) {
			if (!licensed || disposed) {
				onConsole?.Invoke("CPLLCSDKDeviceFlatPanelDisplay.request not passed on, licensed " + licensed);
				return false;
			}
			try {
				call(device.Capabilities);
				return true;
			}
			catch (Exception ex) {
				onException?.Invoke("CPLLCSDKDeviceFlatPanelDisplay.request", ex);
				return false;
			}
		}

		public void Dispose() {
			disposed = true;
		}
	}
}
