/*
 * Configuration field and saved-value keys of the TV extension.
 */
namespace SOLNOTEC.SDK.Philips.TV {
	public partial class Extension {
		/// <summary>PIN field.</summary>
		public const string kPassword = "UI_pin";
		/// <summary>Apps list field ("Name;Name" or "Label|Name,...").</summary>
		public const string kMoreKeys = "UI_apps";
		public const string kMoreKeyBase = "UI_input";
		public const string kSavedUsername = "SAVED_username";
		public const string kSavedPassword = "SAVED_password";
		public const string kSavedToken = "SAVED_token";
		public const string kSavedOtherKeys = "SAVED_mac";
		/// <summary>Pairing errors, shown on the PIN field.</summary>
		public const string kError = "UI_pairing";
		/// <summary>Device name the TV shows while pairing.</summary>
		public const string pinPurpose = "Home controller";
	}
}
