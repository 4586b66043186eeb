/*
 * What a presented device or list needs from the extension that owns it.
 */
using SOLNOTEC.SDK.EntityModel;
using SOLNOTEC.SDK.Host;
using System.Collections.Generic;

namespace SOLNOTEC.SDK.Extension {
	public interface ICPLLCOwner {
		CPLLCSDKDeviceSettings Settings { get; }
		bool isLicensed { get; }
		/// <summary>Errors of the configuration pass in progress, by field.</summary>
		Dictionary<string, string> eDict { get; }
		/// <summary>Hands a device's changed state to the controller.</summary>
		void present(ICPLLCDevice device);
	}
}
