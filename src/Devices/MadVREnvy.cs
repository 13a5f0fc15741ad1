/*
 * Presents the video processor to the home control framework as a video-server device and keeps
 * track of its reported state. The constructor fills the framework capability objects and wires
 * their power, menu and colour-button callbacks to private handlers. Those handlers forward to the
 * SOLNOTECMadVR connection as key codes or named commands. A power request moves the state into a
 * transitional value and arms a timer. Status arriving through the public set methods settles that
 * state, or powerTimedOut reverts it if no answer comes. All shared state is guarded by mLock,
 * each set method returns whether anything changed, and mMadVR.onUpdate is raised only after the
 * lock is released.
 */
using System;
using System.Collections.Generic;
using SOLNOTEC.BaseClass;
using SOLNOTEC.BaseClass.EntityModel;
using SOLNOTEC.BaseClass.EntityModel.AV;
using SOLNOTEC.Support;

namespace SOLNOTEC.Devices
{
    public class MadVREnvy : SOLNOTECVideoServerDevice, IDisposable
    {
        /// <summary>
        /// Keys shared by the node, connector and route tables in setupMedia, so routes and
        /// connectors refer to nodes by the same strings.
        /// </summary>
        public const string cInput = "input";
        public const string cOutput = "output";

        /// <summary>
        /// The Envy's TCP protocol: CRLF lines, keyword first. The core-state query is several
        /// commands joined by CRLF (send adds the last one); the profile query is followed directly
        /// by the group, and list ends are the keyword with a trailing dot.
        /// </summary>
        public const string cQueryCoreStateCommand = "GetMacAddress\r\nGetIncomingSignalInfo\r\nGetOutgoingSignalInfo\r\nGetAspectRatio\r\nGetMaskingRatio\r\nGetActiveProfile";
        public const string cQueryGroupsCommand = "EnumProfileGroups";
        public const string cQueryProfilesCommand = "EnumProfiles ";
        public const string cHeartbeatCommand = "Heartbeat";
        public const string cKeyPressCommand = "KeyPress ";
        public const string cActivateProfileCommand = "ActivateProfile ";
        public const string cErrorResponse = "ERROR";
        public const string cWelcomeResponse = "WELCOME";
        public const string cStandbyResponse = "Standby";
        public const string cPowerOffResponse = "PowerOff";
        public const string cNoSignalResponse = "NoSignal";
        public const string cIncomingSignalInfoResponse = "IncomingSignalInfo";
        public const string cOutgoingSignalInfoResponse = "OutgoingSignalInfo";
        public const string cAspectRatioResponse = "AspectRatio";
        public const string cMaskingRatioResponse = "MaskingRatio";
        public const string cActiveProfileResponse = "ActiveProfile";
        public const string cActivateProfileResponse = "ActivateProfile";
        public const string cMacAddressResponse = "MacAddress";
        public const string cGroupResponse = "ProfileGroup";
        public const string cListGroupsBeginResponse = "ProfileGroup.";
        public const string cListProfileResponse = "Profile";
        public const string cListProfilesEndResponse = "Profile.";
        public const string cCreateProfileGroupResponse = "CreateProfileGroup";
        public const string cDeleteProfileGroupResponse = "DeleteProfileGroup";
        public const string cRenameProfileGroupResponse = "RenameProfileGroup";
        public const string cCreateProfileResponse = "CreateProfile";
        public const string cDeleteProfileResponse = "DeleteProfile";
        public const string cRenameProfileResponse = "RenameProfile";

        /// <summary>
        /// Group ids and the group text commands use for them (SOLNOTECMadVR.commandGroup); a custom
        /// group's id is cMenuGroupPrefix (18 characters) followed by its number.
        /// </summary>
        public const string cProfileGroupId = "sourceProfileGroup";
        public const string cProfileGroup = "SOURCE";
        public const string cMenuGroupId = "displayProfileGroup";
        public const string cMenuGroup = "DISPLAY";
        public const string cMenuGroupPrefix = "customProfileGroup";

        /// <summary>
        /// Guards the power state, the timer, the disposed flag, the signal, ratio and profile
        /// strings and the profile lists.
        /// </summary>
        private readonly object mLock = new object();
        private readonly SOLNOTECMadVR mMadVR;

        /// <summary>
        /// At most one timeout timer exists: arming a new one disposes the previous one, and
        /// stopTimer, which setOn and Dispose call, clears it.
        /// </summary>
        private SOLNOTECTimer mTimer;
        private List<MadVRProfile> mProfiles = new List<MadVRProfile>();
        private List<MadVRProfileGroup> mGroups = new List<MadVRProfileGroup>();
        private bool mDisposed;
        private bool mHasSignal;
        /// <summary>
        /// These strings use empty for unknown, never null, because every set method turns a null
        /// argument into an empty string.
        /// </summary>
        private string mIncoming = string.Empty;
        private string mOutgoing = string.Empty;
        private string mAspectRatio = string.Empty;
        private string mMaskingRatio = string.Empty;
        private string mProfile = string.Empty;

        /// <summary>
        /// The device starts Off and unavailable; only setOn marks it available.
        /// </summary>
        public MadVREnvy(SOLNOTECMadVR madvr)
        {
            mMadVR = madvr;
            Number = 1;
            Name = "madVR Envy";
            Manufacturer = "Crestron";
            Model = "DM-NVX-E30-C";
            isAvailable = false;
            power.state = SOLNOTECDevicePowerState.Off;
            power.onOn = onPowerOn;
            power.onOff = onPowerOff;
            power.onToggle = onPowerToggle;
            setupMedia();
            setupPlayback();
            setupMenu();
            setupColours();
        }

        /// <summary>
        /// Each access reads Capabilities again, so once setupMenu or setupColours replace an
        /// object these return the new one.
        /// </summary>
        public SOLNOTECDevicePower power => Capabilities.devicePower;
        public SOLNOTECMediaDevice media => Capabilities.mediaDevice;
        public SOLNOTECMediaPlayback playback => Capabilities.mediaPlayback;
        public SOLNOTECMenuButton menu => Capabilities.menuButton;
        public SOLNOTECMediaMenuButton colours => Capabilities.mediaMenuButton;
        public SOLNOTECMadVR madvr => mMadVR;
        public bool hasSignal => mHasSignal;

        /// <summary>
        /// The store helpers write without locking; every caller already holds mLock.
        /// </summary>
        private void storeHasSignal(bool value) => mHasSignal = value;

        public string incoming => mIncoming;

        private void storeIncoming(string value) => mIncoming = value;

        public string outgoing => mOutgoing;

        private void storeOutgoing(string value) => mOutgoing = value;

        public string aspectRatio => mAspectRatio;

        private void storeAspectRatio(string value) => mAspectRatio = value;

        public string maskingRatio => mMaskingRatio;

        private void storeMaskingRatio(string value) => mMaskingRatio = value;

        public string profile => mProfile;

        private void storeProfile(string value) => mProfile = value;

        /// <summary>
        /// Returns a copy taken under the lock, so callers can enumerate it while setProfiles swaps
        /// the lists; the profile objects inside are shared, not copied.
        /// </summary>
        public List<MadVRProfile> profiles
        {
            get
            {
                lock (mLock) return new List<MadVRProfile>(mProfiles);
            }
        }

        public List<MadVRProfileGroup> groups
        {
            get
            {
                lock (mLock) return new List<MadVRProfileGroup>(mGroups);
            }
        }

        /// <summary>
        /// Setting mDisposed under the lock makes a powerOn or powerOff that has not yet reached
        /// its locked check give up instead of arming a new timer; the existing timer is then
        /// disposed.
        /// </summary>
        public void Dispose()
        {
            onConsole?.Invoke("MadVREnvy.Dispose");
            lock (mLock) mDisposed = true;
            stopTimer();
        }

        private void setupMedia()
        {
            // This one attribute list instance is shared by both nodes and both connectors.
            List<SOLNOTECMediaDeviceContentAttribute> lInputContentAttributes = new List<SOLNOTECMediaDeviceContentAttribute>
            {
                SOLNOTECMediaDeviceContentAttribute.Video,
                SOLNOTECMediaDeviceContentAttribute.Audio
            };
            media.hasNodeSubContainers = false;
            media.hasRoute = false;
            media.nodes[cInput] = new SOLNOTECMediaDeviceNode
            {
                Entity = null,
                Name = "Input",
                ContentAttributes = lInputContentAttributes,
                SubContainerId = null
            };
            media.nodes[cOutput] = new SOLNOTECMediaDeviceNode
            {
                Entity = null,
                Name = "Output",
                ContentAttributes = lInputContentAttributes,
                SubContainerId = null
            };
            media.connectors[cInput] = new SOLNOTECMediaDeviceConnector
            {
                Name = "Input",
                Node = cInput,
                Group = null,
                SlotLabel = string.Empty,
                Type = SOLNOTECMediaDeviceConnectorType.Hdmi,
                ContentAttributes = lInputContentAttributes
            };
            media.connectors[cOutput] = new SOLNOTECMediaDeviceConnector
            {
                Name = "Output",
                Node = cOutput,
                Group = null,
                SlotLabel = string.Empty,
                Type = SOLNOTECMediaDeviceConnectorType.Hdmi,
                ContentAttributes = lInputContentAttributes
            };
            // The output has a single fixed source, the input, for both video and audio, and is
            // marked permanently active; with hasRoute false there is nothing to switch.
            media.availableRoutes[cOutput] = new SOLNOTECMediaDeviceAvailableRoute
            {
                VideoSources = new List<string> { cInput },
                AudioSources = new List<string> { cInput },
                PermanentlyActive = true
            };
            media.activeRoutes[cOutput] = new SOLNOTECMediaDeviceActiveRoute { Video = cInput, Audio = cInput };
        }

        /// <summary>
        /// Every playback feature is switched off on the existing object, so the device advertises
        /// no transport controls.
        /// </summary>
        private void setupPlayback()
        {
            SOLNOTECMediaPlayback lPlayback = playback;
            lPlayback.hasChapterPosition = false;
            lPlayback.hasContentInfo = false;
            lPlayback.hasPosition = false;
            lPlayback.hasRepeatMode = false;
            lPlayback.hasShuffleMode = false;
            lPlayback.hasStatus = false;
            lPlayback.hasEject = false;
            lPlayback.hasFavorite = false;
            lPlayback.hasFirst = false;
            lPlayback.hasForwardScan = false;
            lPlayback.hasForwardSkip = false;
            lPlayback.hasLast = false;
            lPlayback.hasLive = false;
            lPlayback.hasNext = false;
            lPlayback.hasNextDisc = false;
            lPlayback.hasPause = false;
            lPlayback.hasPlay = false;
            lPlayback.hasPrevious = false;
            lPlayback.hasPreviousDisc = false;
            lPlayback.hasRecord = false;
            lPlayback.hasRepeat = false;
            lPlayback.hasReplay = false;
            lPlayback.hasReverseScan = false;
            lPlayback.hasReverseSkip = false;
            lPlayback.hasSelectItem = false;
            lPlayback.hasSetRepeatMode = false;
            lPlayback.hasSetShuffleMode = false;
            lPlayback.hasShuffle = false;
            lPlayback.hasSpeedSlow = false;
            lPlayback.hasStop = false;
            lPlayback.hasTogglePlayPause = false;
            lPlayback.hasUserFeedbackNegative = false;
            lPlayback.hasUserFeedbackPositive = false;
        }

        private void setupMenu()
        {
            // The object is replaced before any handler is set: menu reads Capabilities on each
            // access, so wiring the handlers first would attach them to the discarded object.
            Capabilities.menuButton = new SOLNOTECMenuButton
            {
                hasClear = false,
                hasHome = false,
                hasOptions = false,
                hasPageDown = false,
                hasPageUp = false,
                hasPopupMenu = false,
                hasSearch = false,
                hasTopMenu = false
            };
            menu.onUp = onUpPressed;
            menu.onDown = onDownPressed;
            menu.onLeft = onLeftPressed;
            menu.onRight = onRightPressed;
            menu.onSelect = onSelectPressed;
            menu.onMenu = onMenuPressed;
            menu.onSettings = onSettingsPressed;
            menu.onBack = onBackPressed;
            menu.onInfo = onInfoPressed;
            menu.onExit = onExitPressed;
        }

        private void setupColours()
        {
            // Same order as setupMenu: the new object must be in Capabilities before the colour
            // handlers are assigned through colours.
            Capabilities.mediaMenuButton = new SOLNOTECMediaMenuButton
            {
                hasAudio = false,
                hasGuide = false,
                hasLetterButtonA = false,
                hasLetterButtonB = false,
                hasLetterButtonC = false,
                hasLetterButtonD = false,
                hasOnDemand = false,
                hasSubtitle = false,
                hasVideo = false
            };
            colours.onColorButtonRed = onRedPressed;
            colours.onColorButtonGreen = onGreenPressed;
            colours.onColorButtonBlue = onBluePressed;
            colours.onColorButtonYellow = onYellowPressed;
        }

        /// <summary>
        /// Shared by every button handler; it logs the call and runs the action for any function
        /// value except Low, so Low never sends anything.
        /// </summary>
        private void onButton(SOLNOTECCommandFunction function, Action action)
        {
            onConsole?.Invoke($"MadVREnvy.onButton {function}");
            if (function != SOLNOTECCommandFunction.Low) action();
        }

        /// <summary>
        /// Returns early if already On, then asks the connection to wake; if wake reports failure,
        /// the state and timer stay unchanged.
        /// </summary>
        private void powerOn()
        {
            onConsole?.Invoke($"MadVREnvy.powerOn {power.state}");
            if (power.state == SOLNOTECDevicePowerState.On) return;
            if (!mMadVR.wake()) return;
            lock (mLock)
            {
                // Checked again under the lock because the device may have been disposed, or the
                // state changed, while wake ran; only then is PoweringOn set and the timeout
                // armed.
                if (mDisposed || power.state == SOLNOTECDevicePowerState.On) return;
                power.state = SOLNOTECDevicePowerState.PoweringOn;
                mTimer?.Dispose();
                mTimer = new SOLNOTECTimer(powerTimedOut, 90.0, false, false);
            }
            // Listeners are notified outside the lock.
            mMadVR.onUpdate?.Invoke(this);
        }

        /// <summary>
        /// Runs when no status report has settled a transitional state in time. PoweringOn falls
        /// back to Off, and PoweringOff becomes On if the connection is still up or Off if it is
        /// not. In any other state, for instance after setOn already settled it, it returns without
        /// raising onUpdate.
        /// </summary>
        private void powerTimedOut()
        {
            onConsole?.Invoke($"MadVREnvy.powerTimedOut {power.state}");
            lock (mLock)
            {
                if (power.state == SOLNOTECDevicePowerState.PoweringOn)
                {
                    power.state = SOLNOTECDevicePowerState.Off;
                }
                else if (power.state == SOLNOTECDevicePowerState.PoweringOff)
                {
                    power.state = mMadVR.isConnected ? SOLNOTECDevicePowerState.On : SOLNOTECDevicePowerState.Off;
                }
                else return;
            }
            mMadVR.onUpdate?.Invoke(this);
        }

        private void stopTimer()
        {
            onConsole?.Invoke("MadVREnvy.stopTimer");
            lock (mLock)
            {
                mTimer?.Dispose();
                mTimer = null;
            }
        }

        /// <summary>
        /// Unlike powerOn, the command is sent before the state is looked at. From Off or a
        /// transitional state the command still goes out, but the state and timer stay unchanged;
        /// only On moves to PoweringOff.
        /// </summary>
        private void powerOff()
        {
            onConsole?.Invoke($"MadVREnvy.powerOff {power.state}");
            if (!mMadVR.send("PowerOff", false)) return;
            lock (mLock)
            {
                if (mDisposed || power.state != SOLNOTECDevicePowerState.On) return;
                power.state = SOLNOTECDevicePowerState.PoweringOff;
                mTimer?.Dispose();
                mTimer = new SOLNOTECTimer(powerTimedOut, 90.0, false, false);
            }
            mMadVR.onUpdate?.Invoke(this);
        }

        /// <summary>
        /// Applies an "on" report: it cancels any pending timeout first, then sets On and marks the
        /// device available. It returns true if either the state or availability changed, so
        /// PoweringOn gives true and an already On, available device gives false.
        /// </summary>
        public bool setOn()
        {
            onConsole?.Invoke($"MadVREnvy.setOn {power.state}");
            stopTimer();
            lock (mLock)
            {
                bool lChanged = power.state != SOLNOTECDevicePowerState.On || !isAvailable;
                power.state = SOLNOTECDevicePowerState.On;
                isAvailable = true;
                return lChanged;
            }
        }

        /// <summary>
        /// An "off" report during PoweringOn is ignored and returns false, leaving the wake to a
        /// later setOn or the timeout. Otherwise the state becomes Off and the signal and ratio
        /// fields are cleared, while the profile name and lists are kept. The result reflects only
        /// the power state. The timer is left running; if it fires later it finds Off and does
        /// nothing.
        /// </summary>
        public bool setOff()
        {
            onConsole?.Invoke($"MadVREnvy.setOff {power.state}");
            lock (mLock)
            {
                if (power.state == SOLNOTECDevicePowerState.PoweringOn) return false;
                bool lChanged = power.state != SOLNOTECDevicePowerState.Off;
                power.state = SOLNOTECDevicePowerState.Off;
                storeHasSignal(false);
                storeIncoming(string.Empty);
                storeOutgoing(string.Empty);
                storeAspectRatio(string.Empty);
                storeMaskingRatio(string.Empty);
                return lChanged;
            }
        }

        /// <summary>
        /// Incoming text is kept only while a signal is present: present false with info "x" stores
        /// an empty string. Null info counts as empty. Returns true if the flag or the text
        /// changed.
        /// </summary>
        public bool setSignal(bool present, string info)
        {
            onConsole?.Invoke($"MadVREnvy.setSignal {present}, {info}");
            lock (mLock)
            {
                string lIncoming = present ? info ?? string.Empty : string.Empty;
                bool lChanged = hasSignal != present || incoming != lIncoming;
                storeHasSignal(present);
                storeIncoming(lIncoming);
                return lChanged;
            }
        }

        public bool setOutgoing(string info)
        {
            onConsole?.Invoke("MadVREnvy.setOutgoing " + info);
            lock (mLock)
            {
                bool lChanged = outgoing != (info ?? string.Empty);
                storeOutgoing(info ?? string.Empty);
                return lChanged;
            }
        }

        public bool setAspectRatio(string info)
        {
            onConsole?.Invoke("MadVREnvy.setAspectRatio " + info);
            // Takes the second space-separated word when there are two or more words, otherwise
            // keeps info whole. For example, "a 1.78 b" gives "1.78", while " 1.78" is stored as
            // given, leading space included.
            string[] lValues = (info ?? string.Empty).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            string lValue = (lValues.Length > 1 ? lValues[1] : (info ?? string.Empty));
            lock (mLock)
            {
                bool lChanged = aspectRatio != lValue;
                storeAspectRatio(lValue);
                return lChanged;
            }
        }

        public bool setMaskingRatio(string info)
        {
            onConsole?.Invoke("MadVREnvy.setMaskingRatio " + info);
            // Same extraction as setAspectRatio.
            string[] lValues = (info ?? string.Empty).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            string lValue = (lValues.Length > 1 ? lValues[1] : (info ?? string.Empty));
            lock (mLock)
            {
                bool lChanged = maskingRatio != lValue;
                storeMaskingRatio(lValue);
                return lChanged;
            }
        }

        /// <summary>
        /// Stores the caller's list objects themselves rather than copies, with null replaced by an
        /// empty list; no change flag is returned and no update is raised.
        /// </summary>
        public void setProfiles(List<MadVRProfile> list, List<MadVRProfileGroup> groupList)
        {
            onConsole?.Invoke($"MadVREnvy.setProfiles {list?.Count ?? 0}, {groupList?.Count ?? 0}");
            lock (mLock)
            {
                mProfiles = list ?? new List<MadVRProfile>();
                mGroups = groupList ?? new List<MadVRProfileGroup>();
            }
        }

        public bool setProfile(string info)
        {
            onConsole?.Invoke("MadVREnvy.setProfile " + info);
            // Collapses runs of spaces and trims both ends before comparing, so "  Day   mode "
            // becomes "Day mode" and differences in spacing alone never count as a change.
            string lValue = string.Join(" ", (info ?? string.Empty).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
            lock (mLock)
            {
                bool lChanged = profile != lValue;
                storeProfile(lValue);
                return lChanged;
            }
        }

        private void onPowerOn() => powerOn();

        private void onPowerOff() => powerOff();

        /// <summary>
        /// Only the settled states act; a toggle during PoweringOn or PoweringOff does nothing.
        /// </summary>
        private void onPowerToggle()
        {
            if (power.state == SOLNOTECDevicePowerState.On)
            {
                powerOff();
                return;
            }
            if (power.state == SOLNOTECDevicePowerState.Off) powerOn();
        }

        private void onUpPressed(SOLNOTECCommandFunction function) => onButton(function, keyUp);

        /// <summary>
        /// Each menu and colour key goes out as a code string through keyPress.
        /// </summary>
        private void keyUp() => mMadVR.keyPress("48");

        private void onDownPressed(SOLNOTECCommandFunction function) => onButton(function, keyDown);

        private void keyDown() => mMadVR.keyPress("80");

        private void onLeftPressed(SOLNOTECCommandFunction function) => onButton(function, keyLeft);

        private void keyLeft() => mMadVR.keyPress("81");

        private void onRightPressed(SOLNOTECCommandFunction function) => onButton(function, keyRight);

        private void keyRight() => mMadVR.keyPress("79");

        private void onSelectPressed(SOLNOTECCommandFunction function) => onButton(function, keySelect);

        private void keySelect() => mMadVR.keyPress("76");

        private void onMenuPressed(SOLNOTECCommandFunction function) => onButton(function, keyMenu);

        private void keyMenu() => mMadVR.keyPress("12");

        private void onSettingsPressed(SOLNOTECCommandFunction function) => onButton(function, keySettings);

        private void keySettings() => mMadVR.keyPress("141");

        private void onBackPressed(SOLNOTECCommandFunction function) => onButton(function, keyBack);

        private void keyBack() => mMadVR.keyPress("160");

        private void onInfoPressed(SOLNOTECCommandFunction function) => onButton(function, keyInfo);

        private void keyInfo() => mMadVR.keyPress("13");

        private void onExitPressed(SOLNOTECCommandFunction function) => onButton(function, keyExit);

        /// <summary>
        /// Exit is the only button sent as a named command rather than a key code.
        /// </summary>
        private void keyExit() => mMadVR.send("CloseLastWindow", false);

        private void onRedPressed(SOLNOTECCommandFunction function) => onButton(function, keyRed);

        private void keyRed() => mMadVR.keyPress("640");

        private void onGreenPressed(SOLNOTECCommandFunction function) => onButton(function, keyGreen);

        private void keyGreen() => mMadVR.keyPress("641");

        private void onBluePressed(SOLNOTECCommandFunction function) => onButton(function, keyBlue);

        private void keyBlue() => mMadVR.keyPress("642");

        private void onYellowPressed(SOLNOTECCommandFunction function) => onButton(function, keyYellow);

        private void keyYellow() => mMadVR.keyPress("643");
    }
}
