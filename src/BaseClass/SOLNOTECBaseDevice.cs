/*
 * Base of every device the framework presents: its identity, whether it is available, whether
 * it is polled, and the capability objects the entity model publishes for it.
 */
using System;
using SOLNOTEC.BaseClass.EntityModel;

namespace SOLNOTEC.BaseClass
{
    public class SOLNOTECBaseDevice
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;

        public string Name { get; set; }
        public string URL { get; set; }
        public string Manufacturer { get; set; }
        public string Model { get; set; }
        public string SerialNumber { get; set; }
        public string ID { get; set; }
        public int Number { get; set; }
        public bool isAvailable { get; set; }
        public bool hasPolling { get; set; }

        public SOLNOTECCapabilities Capabilities { get; } = new SOLNOTECCapabilities();
    }
}
