/*
 * The two faces of a device the host can wrap: reading its attributes, and the set-up and UI
 * steps the host runs on it.
 */
namespace SOLNOTEC.SDK.EntityModel {
	public interface ICPLLCDevice {
		void RetrieveAttributes();
	}

	public interface ICPLLCDeviceExtension {
		void establishActions();
		void establishEvents();
		void handleInitialization();
		void updateUIInitialize();
		void updateUI();
	}
}
