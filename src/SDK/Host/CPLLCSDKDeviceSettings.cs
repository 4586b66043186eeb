/*
 * What a driver declares about itself to the host base: licence ID and bundle, which prompts it
 * shows (TCP host and port with their defaults, the property UI), and the debug state the host
 * keeps in step.
 */
namespace SOLNOTEC.SDK.Host {
	public class CPLLCSDKDeviceSettings {
		public bool isExtension;
		public string licenseKey = string.Empty;
		public string licenseBundle = string.Empty;
		public bool isDevice;
		public bool hasActions;
		public bool hasEvents;
		public bool hasEnableDisable;
		public bool useSaveState;
		public bool promptPolling;
		public bool isTcp;
		public string defHost = string.Empty;
		public int defPort;
		public bool hasLogin;
		public bool hasUi = true;
		public bool isTesting;
		public string coverType = string.Empty;
	}
}
