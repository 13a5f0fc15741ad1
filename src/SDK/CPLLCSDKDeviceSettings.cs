/*
 * What kind of driver an extension or child is: whether it is an extension or a device, which
 * licence it needs, what it offers the host and which configuration prompts it asks for. It lives
 * in SOLNOTEC.SDK, where the extensions, models and children all see it.
 */
namespace SOLNOTEC.SDK
{
    public class CPLLCSDKDeviceSettings
    {
        public bool isExtension { get; set; }
        public string licenseKey { get; set; }
        public string licenseBundle { get; set; }
        public bool isDevice { get; set; }
        public bool hasActions { get; set; }
        public bool hasEvents { get; set; }
        public bool hasEnableDisable { get; set; }
        public bool useSaveState { get; set; }
        public bool promptPolling { get; set; }
        public bool isTcp { get; set; }
        public string defHost { get; set; }
        public int defPort { get; set; }
        public bool hasUi { get; set; }
        public bool isTesting { get; set; }
    }
}
