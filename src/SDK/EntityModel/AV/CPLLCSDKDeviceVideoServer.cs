/*
 * The device model of a video server: adds nothing to the base model except limiting the device
 * type its constructor accepts to SOLNOTECVideoServerDevice.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.EntityModel.AV
{
    public class CPLLCSDKDeviceVideoServer : CPLLCSDKDeviceModel
    {
        public CPLLCSDKDeviceVideoServer(ICPLLCOwner owner, SOLNOTECVideoServerDevice device) :
            base(owner, device)
        {
        }
    }
}
