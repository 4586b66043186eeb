/*
 * A list of buttons the extension shows: number entries named after the item ("Item 1" ...)
 * until labels are given. The interlock list latches one entry at a time: setMode latches the
 * entry named like the mode and Current gives it (null while none is latched).
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SOLNOTEC.SDK.Extension {
	public class CPLLCSDKExtensionUIButtonList {
		protected readonly ICPLLCOwner owner;
		public string coverType { get; }
		public int coverSize { get; }
		public string item { get; }
		public List<string> Entries { get; }

		public CPLLCSDKExtensionUIButtonList(ICPLLCOwner owner, string coverType, int coverSize, string item, int number) {
			this.owner = owner;
			this.coverType = coverType;
			this.coverSize = coverSize;
			this.item = item;
			Entries = Enumerable.Range(1, Math.Max(0, number)).Select(i => string.Format(CultureInfo.InvariantCulture, "{0} {1}", item, i)).ToList();
		}
	}

	public class CPLLCSDKExtensionUIListInterlock : CPLLCSDKExtensionUIButtonList {
		private readonly object padlock = new object();
		private string current;

		public CPLLCSDKExtensionUIListInterlock(ICPLLCOwner owner, string coverType, int coverSize, string item, int number)
			: base(owner, coverType, coverSize, item, number) {
		}

		public string Current { get { lock (padlock) { return current; } } }

		public void setMode(string mode) {
			lock (padlock) {
				current = Entries.FirstOrDefault(e => string.Equals(e, (mode ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase));
			}
		}
	}
}
