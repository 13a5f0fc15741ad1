/*
 * Plain capability objects a device fills in and the entity model publishes: device information,
 * power with its on/off/toggle handlers, menu and colour buttons with their handlers and flags,
 * and the playback features a device has. Each member a device lacks stays null.
 */
using System;

namespace SOLNOTEC.BaseClass.EntityModel
{
    /// <summary>
    /// CPLLCSDKCapabilities.Link adds a feature only for each member that is not null, so setting a
    /// member to null withholds that feature from the entity.
    /// </summary>
    public class SOLNOTECCapabilities
    {
        /// <summary>
        /// Only this member starts non-null, so the device-information feature is linked unless a
        /// device clears it.
        /// </summary>
        public SOLNOTECDeviceInformation deviceInformation { get; set; } = new SOLNOTECDeviceInformation();
        public SOLNOTECDevicePower devicePower { get; set; }
        /// <summary>
        /// When set, its nodes, connectors and available routes are published once at Link, and
        /// only the active routes are refreshed by Update.
        /// </summary>
        public AV.SOLNOTECMediaDevice mediaDevice { get; set; }
        public SOLNOTECMediaPlayback mediaPlayback { get; set; }
        public SOLNOTECMenuButton menuButton { get; set; }
        public SOLNOTECMediaMenuButton mediaMenuButton { get; set; }
    }

    public class SOLNOTECDeviceInformation
    {
        public string manufacturer { get; set; }
        public string model { get; set; }
        public string serialNumber { get; set; }
    }

    /// <summary>
    /// The power feature publishes the member name through ToString, so renaming a member changes
    /// the text the host sees, for example "PoweringOn".
    /// </summary>
    public enum SOLNOTECDevicePowerState
    {
        Off,
        On,
        PoweringOn,
        PoweringOff
    }

    public class SOLNOTECDevicePower
    {
        /// <summary>
        /// Starts as Off, the enum's first member, until the device sets it.
        /// </summary>
        public SOLNOTECDevicePowerState state { get; set; }
        /// <summary>
        /// The power actions read these fields when they run, so a handler assigned after Link
        /// still takes effect, and a null one makes its action do nothing.
        /// </summary>
        public Action onOn;
        public Action onOff;
        public Action onToggle;
    }

    public class SOLNOTECMenuButton
    {
        public bool hasClear { get; set; } = true;
        public bool hasHome { get; set; } = true;
        public bool hasOptions { get; set; } = true;
        public bool hasPageDown { get; set; } = true;
        public bool hasPageUp { get; set; } = true;
        public bool hasPopupMenu { get; set; } = true;
        public bool hasSearch { get; set; } = true;
        public bool hasTopMenu { get; set; } = true;

        /// <summary>
        /// Link copies these delegates into a dictionary under the names "up" to "exit", so a
        /// handler assigned after Link is not seen, and a null one gets no action. The host's
        /// argument is parsed into SOLNOTECCommandFunction by name, ignoring case: "high" gives
        /// High, and an empty argument gives Pulse.
        /// </summary>
        public Action<SOLNOTECCommandFunction> onUp;
        public Action<SOLNOTECCommandFunction> onDown;
        public Action<SOLNOTECCommandFunction> onLeft;
        public Action<SOLNOTECCommandFunction> onRight;
        public Action<SOLNOTECCommandFunction> onSelect;
        public Action<SOLNOTECCommandFunction> onMenu;
        public Action<SOLNOTECCommandFunction> onSettings;
        public Action<SOLNOTECCommandFunction> onBack;
        public Action<SOLNOTECCommandFunction> onInfo;
        public Action<SOLNOTECCommandFunction> onExit;
    }

    public class SOLNOTECMediaMenuButton
    {
        public bool hasAudio { get; set; } = true;
        public bool hasGuide { get; set; } = true;
        public bool hasLetterButtonA { get; set; } = true;
        public bool hasLetterButtonB { get; set; } = true;
        public bool hasLetterButtonC { get; set; } = true;
        public bool hasLetterButtonD { get; set; } = true;
        public bool hasOnDemand { get; set; } = true;
        public bool hasSubtitle { get; set; } = true;
        public bool hasVideo { get; set; } = true;

        /// <summary>
        /// Published as the actions "red", "green", "blue" and "yellow" under the same rule: each
        /// is copied at Link and skipped when null.
        /// </summary>
        public Action<SOLNOTECCommandFunction> onColorButtonRed;
        public Action<SOLNOTECCommandFunction> onColorButtonGreen;
        public Action<SOLNOTECCommandFunction> onColorButtonBlue;
        public Action<SOLNOTECCommandFunction> onColorButtonYellow;
    }

    /// <summary>
    /// Each flag says whether the device offers that transport feature.
    /// </summary>
    public class SOLNOTECMediaPlayback
    {
        /// <summary>
        /// The playback feature reads every public bool property here by reflection and drops its
        /// first three characters, so a new flag is picked up without other changes but must begin
        /// with a three-letter prefix. hasForwardScan set to true appears as "ForwardScan".
        /// </summary>
        public bool hasChapterPosition { get; set; }
        public bool hasContentInfo { get; set; }
        public bool hasPosition { get; set; }
        public bool hasRepeatMode { get; set; }
        public bool hasShuffleMode { get; set; }
        public bool hasStatus { get; set; }
        public bool hasEject { get; set; }
        public bool hasFavorite { get; set; }
        public bool hasFirst { get; set; }
        public bool hasForwardScan { get; set; }
        public bool hasForwardSkip { get; set; }
        public bool hasLast { get; set; }
        public bool hasLive { get; set; }
        public bool hasNext { get; set; }
        public bool hasNextDisc { get; set; }
        public bool hasPause { get; set; }
        public bool hasPlay { get; set; }
        public bool hasPrevious { get; set; }
        public bool hasPreviousDisc { get; set; }
        public bool hasRecord { get; set; }
        public bool hasRepeat { get; set; }
        public bool hasReplay { get; set; }
        public bool hasReverseScan { get; set; }
        public bool hasReverseSkip { get; set; }
        public bool hasSelectItem { get; set; }
        public bool hasSetRepeatMode { get; set; }
        public bool hasSetShuffleMode { get; set; }
        public bool hasShuffle { get; set; }
        public bool hasSpeedSlow { get; set; }
        public bool hasStop { get; set; }
        public bool hasTogglePlayPause { get; set; }
        public bool hasUserFeedbackNegative { get; set; }
        public bool hasUserFeedbackPositive { get; set; }
    }

    /// <summary>
    /// The name a class is published under.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class SOLNOTECApiAttribute : Attribute
    {
        public SOLNOTECApiAttribute(string name)
        {
            this.name = name;
        }

        public string name { get; }
    }
}
