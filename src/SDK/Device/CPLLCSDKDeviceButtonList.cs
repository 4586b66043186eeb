/*
 * Presents a list-buttons device to the controller as a button list of the owner's extension.
 * Derived lists choose the kind of list through newList.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;
using SOLNOTEC.SDK.Host;
using System;

namespace SOLNOTEC.SDK.Device {
	public class CPLLCSDKDeviceButtonList {
		public Action<string> onConsole;

		private readonly ICPLLCOwner owner;
		private readonly SOLNOTECListButtonsDevice device;
		protected readonly CPLLCSDKExtensionUIButtonList _list;

		public CPLLCSDKDeviceButtonList(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number) {
			this.owner = owner;
			this.device = device;
			_list = newList(item, number);
		}

		protected virtual CPLLCSDKExtensionUIButtonList newList(string item, int number) {
			return new CPLLCSDKExtensionUIButtonList(owner, getSettings().coverType, 100, item, number);
		}

		protected ICPLLCOwner getOwner() { return owner; }
		protected SOLNOTECListButtonsDevice getDevice() { return device; }
		protected CPLLCSDKDeviceSettings getSettings() { return owner.Settings; }
	}
}
