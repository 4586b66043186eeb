/*
 * Shared helpers of the host: whether the host runs for a test rig (the environment variable
 * SOLNOTEC_TESTING set to 1), completing the declared configuration items, and the error entries
 * an apply reports for the field each concerns.
 */
using Crestron.DeviceDrivers.EntityModel;
using System;
using System.Collections.Generic;

namespace SOLNOTEC.SDK.Host {
	public static class CPLLCIO {
		public static bool isTesting() {
			return Environment.GetEnvironmentVariable("SOLNOTEC_TESTING") == "1";
		}

		/// <summary>Gives every declared item a label, description and default.</summary>
		public static void fillIn(List<ConfigurationItem> items) {
			foreach (var item in items) {
				item.Label = string.IsNullOrEmpty(item.Label) ? item.Id : item.Label;
				item.Description = item.Description ?? string.Empty;
				item.DefaultValue = item.DefaultValue ?? string.Empty;
			}
		}

		public static void invalidIPAddress(Dictionary<string, string> eDict, CPLLCSDKNodeDefinition nd) {
			eDict[CPLLCSDKExtensionBase.kHost] = "Invalid IP address or host name";
		}

		public static void invalidURL(Dictionary<string, string> eDict, CPLLCSDKNodeDefinition nd) {
			eDict[CPLLCSDKExtensionBase.kHost] = "Invalid URL";
		}

		public static void invalidUsernamePassword(Dictionary<string, string> eDict, CPLLCSDKNodeDefinition nd) {
			eDict[nd?.errorKey ?? CPLLCSDKExtensionBase.kHost] = "Invalid username or password";
		}

		public static void invalidToken(Dictionary<string, string> eDict, CPLLCSDKNodeDefinition nd) {
			eDict[nd?.errorKey ?? CPLLCSDKExtensionBase.kHost] = "Pairing code not accepted: enter the code the TV shows";
		}
	}
}
