/*
 * Builds its button list as an interlock list, then reads the current entry from that list and
 * passes mode changes on to it.
 */
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceListInterlock : CPLLCSDKDeviceButtonList
    {
        public CPLLCSDKDeviceListInterlock(ICPLLCOwner owner, SOLNOTEC.BaseClass.SOLNOTECListButtonsDevice device, string item, int number = 10)
            : base(owner, device, item, number)
        {
        }
 
        protected override CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            onConsole?.Invoke(string.Format("CPLLCSDKDeviceListInterlock.Init(Device={0},Item={1},Number={2})", getDevice().Name, item, number));
            return new CPLLCSDKExtensionUIListInterlock(getOwner(), getSettings().coverType, 100, item, number);
        }

        public string Current
        {
            get
            {
                // Falls back to an empty string when _list is not an interlock list or its Current
                // is null.
                return (_list as CPLLCSDKExtensionUIListInterlock)?.Current ?? string.Empty;
            }
        }

        public void setMode(string mode)
        {
            // This message is logged even when _list is not an interlock list; the mode change is
            // then skipped.
            onConsole?.Invoke("UIAWSDKDeviceListInterlock.setMode(Device=" + getDevice().Name + ",Mode=" + mode);
            (_list as CPLLCSDKExtensionUIListInterlock)?.setMode(mode);
        }
    }
}
