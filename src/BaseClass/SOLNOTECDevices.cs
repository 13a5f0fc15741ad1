/*
 * The device kinds the entity models take: a video server (which creates its power, media,
 * playback and button capabilities), a list of buttons and a network switch.
 */
using SOLNOTEC.BaseClass.EntityModel;
using SOLNOTEC.BaseClass.EntityModel.AV;

namespace SOLNOTEC.BaseClass
{
    public class SOLNOTECVideoServerDevice : SOLNOTECBaseDevice
    {
        public SOLNOTECVideoServerDevice()
        {
            Capabilities.devicePower = new SOLNOTECDevicePower();
            Capabilities.mediaDevice = new SOLNOTECMediaDevice();
            Capabilities.mediaPlayback = new SOLNOTECMediaPlayback();
            Capabilities.menuButton = new SOLNOTECMenuButton();
            Capabilities.mediaMenuButton = new SOLNOTECMediaMenuButton();
        }
    }

    public class SOLNOTECListButtonsDevice : SOLNOTECBaseDevice
    {
        public string coverType { get; set; }
    }

    public class SOLNOTECNetworkSwitchDevice : SOLNOTECBaseDevice
    {
    }

    /// <summary>
    /// How a button is driven: Pulse is a press and release, High a press held, Low its release.
    /// </summary>
    public enum SOLNOTECCommandFunction
    {
        Pulse,
        High,
        Low
    }
}
