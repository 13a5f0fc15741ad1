/*
 * Plain objects describing a media device's nodes, connectors and routes, keyed by the same
 * strings so routes and connectors can refer to nodes.
 */
using System.Collections.Generic;

namespace SOLNOTEC.BaseClass.EntityModel.AV
{
    /// <summary>
    /// Holds one media device's layout: nodes, connectors and routes live in separate dictionaries
    /// under string keys, and CPLLCSDKFeatureMedia turns them into text properties on the owner's
    /// entity.
    /// </summary>
    public class SOLNOTECMediaDevice
    {
        public bool hasNodeSubContainers { get; set; }
        public bool hasRoute { get; set; }
        /// <summary>
        /// Each of these four dictionaries is get-only and created with the object, so a device
        /// fills it in place but cannot replace it or leave it null.
        /// </summary>
        public Dictionary<string, SOLNOTECMediaDeviceNode> nodes { get; } = new Dictionary<string, SOLNOTECMediaDeviceNode>();
        public Dictionary<string, SOLNOTECMediaDeviceConnector> connectors { get; } = new Dictionary<string, SOLNOTECMediaDeviceConnector>();
        public Dictionary<string, SOLNOTECMediaDeviceAvailableRoute> availableRoutes { get; } = new Dictionary<string, SOLNOTECMediaDeviceAvailableRoute>();
        public Dictionary<string, SOLNOTECMediaDeviceActiveRoute> activeRoutes { get; } = new Dictionary<string, SOLNOTECMediaDeviceActiveRoute>();
    }

    public enum SOLNOTECMediaDeviceContentAttribute
    {
        Video,
        Audio
    }

    public enum SOLNOTECMediaDeviceConnectorType
    {
        Hdmi
    }

    public class SOLNOTECMediaDeviceNode
    {
        public object Entity { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// May stay null; the media feature prints a null list as empty, so a node "in1" named
        /// "HDMI 1" with Video and Audio shows as "in1=HDMI 1 (Video/Audio)".
        /// </summary>
        public List<SOLNOTECMediaDeviceContentAttribute> ContentAttributes { get; set; }
        public string SubContainerId { get; set; }
    }

    public class SOLNOTECMediaDeviceConnector
    {
        public string Name { get; set; }
        /// <summary>
        /// The published connector text shows this value as "node " followed by it, for example
        /// "hdmi1=HDMI In (Hdmi, node in1)".
        /// </summary>
        public string Node { get; set; }
        public string Group { get; set; }
        public string SlotLabel { get; set; }
        public SOLNOTECMediaDeviceConnectorType Type { get; set; }
        public List<SOLNOTECMediaDeviceContentAttribute> ContentAttributes { get; set; }
    }

    public class SOLNOTECMediaDeviceAvailableRoute
    {
        /// <summary>
        /// A null source list is printed as empty, so a route may give only video or only audio
        /// sources.
        /// </summary>
        public List<string> VideoSources { get; set; }
        public List<string> AudioSources { get; set; }
        /// <summary>
        /// When set, " (permanent)" is appended to that route in the published available routes.
        /// </summary>
        public bool PermanentlyActive { get; set; }
    }

    public class SOLNOTECMediaDeviceActiveRoute
    {
        /// <summary>
        /// Printed as it stands after "&lt;-video " and " audio ", so a null value leaves that part
        /// blank.
        /// </summary>
        public string Video { get; set; }
        public string Audio { get; set; }
    }
}
