/*
 * A list of buttons for one list-buttons device. The constructor makes the UI list through the
 * virtual newList, so a derived list decides its kind; console lines follow the owner's node.
 */
using System;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceButtonList
    {
        public Action<string> onConsole;

        protected readonly ICPLLCOwner owner;
        protected readonly CPLLCSDKExtensionUIButtonList _list;
        private readonly SOLNOTECListButtonsDevice mDevice;

        public CPLLCSDKDeviceButtonList(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number)
        {
            this.owner = owner;
            mDevice = device;
            onConsole = owner.nd?.onConsole;
            _list = newList(item, number);
        }

        protected SOLNOTECListButtonsDevice device => mDevice;

        protected virtual CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            return new CPLLCSDKExtensionUIButtonList(owner, device.coverType, 1, item, number);
        }
    }
}
