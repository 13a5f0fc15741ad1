/*
 * Makes a button list whose UI list is an interlock list, logs list creation and mode changes
 * through the console callback, and passes mode reads and writes on to that list.
 */
using System;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceListInterlock : CPLLCSDKDeviceButtonList
    {
        public CPLLCSDKDeviceListInterlock(ICPLLCOwner owner, 
            SOLNOTECListButtonsDevice device, 
            string item, 
            int number = 10)
            : base(owner, device, item, number)
        {
        }
        #region Overrides of CPLLCSDKDeviceButtonList

        protected override CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            onConsole?.Invoke(String.Format("{0}_newlist_{1}:{2}", device.Name, item, number));
            return new CPLLCSDKExtensionUIListInterlock(owner, device.coverType, 100, item, number);
        }

        #endregion
        public string Current
        {
            // Returns an empty string when _list is null or is not an interlock list.
            get { return (_list as CPLLCSDKExtensionUIListInterlock)?.Current ?? String.Empty; }
        }

        /// <summary>
        /// Always logs, but changes nothing unless _list is an interlock list.
        /// </summary>
        public void setMode(string mode)
        {
            onConsole?.Invoke(device.Name+"_setMode:"+mode);
            (_list as CPLLCSDKExtensionUIListInterlock)?.setMode(mode);
        }
    }
}
