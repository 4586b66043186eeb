/*
 * Passes logged lines to displayMessage while started. Lines logged before Start or after Stop are
 * dropped.
 */
using System;

namespace SOLNOTEC.Support {
	public class SOLNOTECLogger {
		public Action<string> displayMessage;
		private volatile bool isStarted;

		public void Start() { isStarted = true; }

		public void Stop() { isStarted = false; }

		public void Log(string message) {
			if (!isStarted)
				return;
			displayMessage?.Invoke(message);
		}
	}
}
