/*
 * Drives a video processor over one TCP link. Link stores the host and an optional MAC, resets the
 * device state and binds a fresh auto-reconnecting socket, whose connect, receive, disconnect and
 * heartbeat callbacks lead back into this class. Received bytes are decoded into
 * newline-terminated lines, and each line is dispatched by its first word to update the MadVREnvy
 * state, record the MAC address or drive the profile poll. The profile poll is a small state
 * machine shared under the _profiles lock: it queries the groups, then each group's profiles in
 * turn, then publishes both lists. Commands go out through send, which appends CRLF and only works
 * while connected, and Dispose marks the instance dead so that later Link, bind and timer starts
 * do nothing.
 */
using System;
using System.Collections.Generic;
using System.Text;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;
using Crestron.SimplSharp;

namespace SOLNOTEC.Devices
{
    public class SOLNOTECMadVR : IDisposable
    {
        /// <summary>
        /// Default device port, used by Link and by bind whenever the given port is zero or
        /// negative.
        /// </summary>
        public const int cPort = 44077;

        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action<string> onError;
        public Action onInvalidAddress;
        public Action<SOLNOTECBaseDevice> onAdd;
        public Action<SOLNOTECBaseDevice> onUpdate;
        public Action<string> onMacAddress;
        public Action<string> onMessage;
        public Action<List<MadVRProfile>> onProfiles;

        private MadVREnvy _envy;
        private SOLNOTECTcp _tcp;
        private SOLNOTECTimer _pollTimer;
        /// <summary>
        /// Group whose profile list is being queried right now. It is null while group lines are
        /// still being collected, which is how handleGroup and handleProfile tell the two poll
        /// phases apart.
        /// </summary>
        private MadVRProfileGroup _pendingGroup;
        /// <summary>
        /// Holds the characters of the current unfinished line between receive calls; emitRx caps
        /// it at 8192 characters.
        /// </summary>
        private readonly StringBuilder _receiveBuffer = new StringBuilder();
        /// <summary>
        /// The decoder keeps state, so the trailing bytes of a multi-byte UTF-8 character that
        /// arrives split across two receives are held until the rest comes; it is always reset
        /// together with the buffer.
        /// </summary>
        private readonly Decoder _receiveDecoder = (new UTF8Encoding(false)).GetDecoder();
        /// <summary>
        /// _synEnvy guards _tcp and _disposed across Link, bind and Dispose; _synPollTimer guards
        /// only _pollTimer.
        /// </summary>
        private readonly object _synEnvy = new object();
        private readonly object _synPollTimer = new object();
        /// <summary>
        /// _profiles also serves as the lock for all poll state: the three collections,
        /// _pendingGroup, _pollingProfiles and _pollQueued.
        /// </summary>
        private readonly List<MadVRProfile> _profiles = new List<MadVRProfile>();
        private readonly List<MadVRProfileGroup> _groups = new List<MadVRProfileGroup>();
        /// <summary>
        /// Groups still waiting for their profile query. The queue is filled once when the group
        /// list is complete, and each advancePoll takes one from it.
        /// </summary>
        private readonly Queue<MadVRProfileGroup> _pendingGroups = new Queue<MadVRProfileGroup>();
        private bool _enabled = true;
        /// <summary>
        /// _pollingProfiles is true from beginProfilePoll until advancePoll publishes or a
        /// disconnect abandons the poll; _pollQueued records a refresh asked for while a poll was
        /// running.
        /// </summary>
        private bool _pollingProfiles;
        private bool _pollQueued;
        /// <summary>
        /// Tells Link whether to raise onAdd (the first call) or onUpdate (every later call).
        /// </summary>
        private bool _initialized;
        private bool _disposed;
        /// <summary>
        /// Set when the current line outgrew the buffer; the whole line is then discarded at its
        /// newline.
        /// </summary>
        private bool _truncating;
        private string _host = string.Empty;
        private string _mac = string.Empty;

        public SOLNOTECMadVR()
        {
            envy = new MadVREnvy(this);
        }

        public MadVREnvy envy
        {
            get { return _envy; }
            private set { _envy = value; }
        }

        public bool enabled
        {
            get { return _enabled; }
            set { _enabled = value; }
        }

        public string host
        {
            get { return _host; }
            private set { _host = value; }
        }

        public string mac
        {
            get { return _mac; }
            private set { _mac = value; }
        }

        /// <summary>
        /// Passes the same console callback to the device model and the current tcp; a tcp created
        /// later by bind takes it from onConsole.
        /// </summary>
        public void setConsole(Action<string> console)
        {
            if (console != null)
                console("SOLNOTECMadVR.setConsole()");
            onConsole = console;
            envy.onConsole = console;
            var tcp = _tcp;
            if (tcp != null)
                tcp.onConsole = console;
        }

        /// <summary>
        /// Setting _disposed under _synEnvy makes any later Link or bind return false and stops
        /// startPollTimer from creating a new timer. The device model is disposed last, outside the
        /// lock.
        /// </summary>
        public void Dispose()
        {
            if (onConsole != null)
                onConsole("SOLNOTECMadVR.Dispose()");
            lock (_synEnvy)
            {
                _disposed = true;
                var tcp = _tcp;
                if (tcp != null)
                    tcp.Dispose();
                stopPollTimer();
            }
            envy.Dispose();
        }

        /// <summary>
        /// Resets the state for a new target and then binds, returning bind's result. It returns
        /// false when disposed or when anything throws, and the exception is reported through
        /// onException.
        /// </summary>
        public bool Link(string host, int port = cPort, string mac = "")
        {
            if (onConsole != null)
                onConsole(String.Format("SOLNOTECMadVR.Link({0}, {1}, {2})", host, port, mac));
            try
            {
                bool added;
                lock (_synEnvy)
                {
                    if (_disposed)
                        return false;

                    var tcp = _tcp;
                    if (tcp != null)
                        tcp.Dispose();
                    _tcp = null;
                    stopPollTimer();
                    resetReceiveBuffer();
                    this.host = (host ?? String.Empty).Trim();
                    // An empty or unparseable mac keeps the address already known, for example one
                    // learned from the device.
                    if (SOLNOTECUdp.parseMac(mac) != null)
                        this.mac = mac.Trim();
                    envy.onException = onException;
                    envy.setOff();
                    // With an empty host the device is marked unavailable, and bind below returns
                    // false without opening a socket.
                    envy.isAvailable = this.host.Length > 0;
                    added = !_initialized;
                    _initialized = true;
                }

                // Raised between the two locked sections, so handlers see the reset device state
                // before the socket is bound.
                if (added)
                {
                    if (onAdd != null)
                        onAdd(envy);
                }
                else
                {
                    if (onUpdate != null)
                        onUpdate(envy);
                }

                lock (_synEnvy)
                    return bind(port);
            }
            catch (Exception e)
            {
                if (onException != null)
                    onException("unexpected exception during link", e);
                return false;
            }
        }

        /// <summary>
        /// Creates a fresh auto-reconnecting tcp whose callbacks lead back into this class, stores
        /// it in _tcp and starts linking to host. Callers hold _synEnvy. When disposed or when host
        /// is empty it returns false and opens nothing.
        /// </summary>
        private bool bind(int port)
        {
            if (onConsole != null)
                onConsole(String.Format("SOLNOTECMadVR.bind({0}, {1})", host, port));
            if (_disposed || host.Length == 0)
                return false;

            // Drop any tcp that is still bound from a previous link.
            var previous = _tcp;
            if (previous != null)
                previous.Dispose();

            var tcp = new SOLNOTECTcp();
            tcp.onConsole = onConsole;
            tcp.onException = onException;
            tcp.onInvalidAddress = emitInvalidAddress;
            // emitRx receives raw bytes; the tcp does no line framing, which is done in emitRx.
            tcp.onRx = emitRx;
            tcp.onConnected = emitConnected;
            tcp.onDisconnected = emitDisconnected;
            tcp.onHeartbeat = emitHeartbeat;
            tcp.traceRx = false;
            tcp.autoReconnect = true;
            tcp.heartbeatInterval = 40;
            _tcp = tcp;
            // A port of zero or less falls back to cPort, so bind(0) connects to 44077.
            return tcp.Link(host, (port > 0) ? port : cPort, false);
        }

        /// <summary>
        /// Unlinks but keeps the tcp instance, so isConnected still reads from it until a later
        /// Link replaces it. The device is then marked off and onUpdate is raised whether or not it
        /// was connected.
        /// </summary>
        public void UnLink()
        {
            if (onConsole != null)
                onConsole("SOLNOTECMadVR.UnLink()");
            if (_disposed)
                return;

            lock (_synEnvy)
            {
                var tcp = _tcp;
                if (tcp != null)
                    tcp.UnLink();
                stopPollTimer();
            }

            envy.setOff();
            if (onUpdate != null)
                onUpdate(envy);
        }

        public bool isConnected
        {
            get
            {
                // Reads _tcp once, so a concurrent Link or bind that swaps the field cannot null
                // it between the check and the read.
                var tcp = _tcp;
                return (tcp != null) && tcp.isConnected;
            }
        }

        /// <summary>
        /// Runs on every connect and reconnect. It clears partial input left from the previous
        /// connection, restarts the timer, marks the device on, asks for the core state and
        /// restarts the profile poll with first set, which overrides any poll still marked as
        /// running.
        /// </summary>
        private void emitConnected()
        {
            if (onConsole != null)
                onConsole("SOLNOTECMadVR.emitConnected()");
            resetReceiveBuffer();
            startPollTimer();

            envy.setOn();
            if (onUpdate != null)
                onUpdate(envy);

            // always is true, so the first queries go out even when enabled is false.
            send(MadVREnvy.cQueryCoreStateCommand, true);

            beginProfilePoll(true);
        }

        /// <summary>
        /// Public way to re-read groups and profiles. While a poll is running it only marks one to
        /// follow, so repeated calls merge into a single rerun.
        /// </summary>
        public void refreshProfiles()
        {
            if (onConsole != null)
                onConsole("SOLNOTECMadVR.refreshProfiles()");
            beginProfilePoll(false);
        }

        /// <summary>
        /// Starts a poll by clearing all collected groups and profiles and asking for the group
        /// list. With first false and a poll already running, it only sets _pollQueued, and
        /// advancePoll starts the rerun when the current poll ends. With first true, any running
        /// poll is thrown away.
        /// </summary>
        private void beginProfilePoll(bool first)
        {
            if (onConsole != null)
                onConsole(String.Format("SOLNOTECMadVR.beginProfilePoll({0})", first));
            lock (_profiles)
            {
                if (_pollingProfiles && !first)
                {
                    _pollQueued = true;
                    return;
                }
                _pollingProfiles = true;
                _pollQueued = false;
                _pendingGroup = null;
                _profiles.Clear();
                _groups.Clear();
                _pendingGroups.Clear();
            }

            send(MadVREnvy.cQueryGroupsCommand, true);
        }

        /// <summary>
        /// Clearing _pollingProfiles makes the group and profile handlers ignore late responses
        /// until a new poll starts. _profiles and _groups keep their partial contents until then.
        /// </summary>
        private void emitDisconnected()
        {
            if (onConsole != null)
                onConsole("SOLNOTECMadVR.emitDisconnected()");
            stopPollTimer();
            lock (_profiles)
            {
                _pollingProfiles = false;
                _pendingGroup = null;
            }
            envy.setOff();
            if (onUpdate != null)
                onUpdate(envy);
        }

        /// <summary>
        /// Called both by the tcp heartbeat and by the timer; either way it sends the heartbeat
        /// command and ignores enabled.
        /// </summary>
        private void emitHeartbeat()
        {
            if (onConsole != null)
                onConsole("SOLNOTECMadVR.emitHeartbeat()");

            send(MadVREnvy.cHeartbeatCommand, true);
        }

        /// <summary>
        /// Replaces any existing timer so that at most one is alive, and creates none once
        /// disposed; the new timer calls emitHeartbeat.
        /// </summary>
        private void startPollTimer()
        {
            if (onConsole != null)
                onConsole("SOLNOTECMadVR.startPollTimer()");
            lock (_synPollTimer)
            {
                var timer = _pollTimer;
                if (timer != null)
                    timer.Dispose();
                _pollTimer = null;

                if (_disposed)
                    return;
                _pollTimer = new SOLNOTECTimer(emitHeartbeat,
                    15d,
                    true, false);
            }
        }

        private void stopPollTimer()
        {
            if (onConsole != null)
                onConsole("SOLNOTECMadVR.stopPollTimer()");
            lock (_synPollTimer)
            {
                var timer = _pollTimer;
                if (timer != null)
                    timer.Dispose();
                _pollTimer = null;
            }
        }

        /// <summary>
        /// Appends CRLF, sends over the current tcp and returns the tcp's result. It returns false
        /// with a console note when enabled is false and always is not set, or when no connected
        /// tcp exists. Internal queries pass always so they keep working while disabled; keyPress
        /// and activateProfile do not.
        /// </summary>
        public bool send(string command, bool always = false)
        {
            if (onConsole != null)
                onConsole("send: " + command);
            if (!enabled && !always)
            {
                if (onConsole != null)
                    onConsole("send skipped, provider is disabled (" + command + ")");
                return false;
            }

            var tcp = _tcp;
            if (tcp == null || !tcp.isConnected)
            {
                if (onConsole != null)
                    onConsole("send skipped, not connected (" + command + ")");
                return false;
            }

            return tcp.TxSend(command + "\r\n");
        }

        /// <summary>
        /// The key text is appended to the key-press command as given, without trimming or checks.
        /// </summary>
        public bool keyPress(string key)
        {
            if (onConsole != null)
                onConsole("keyPress: " + key);
            return send(MadVREnvy.cKeyPressCommand + key);
        }

        /// <summary>
        /// Sends the profile's command group, as made by commandGroup, and its numeric index rather
        /// than the raw ids; returns false for a null profile.
        /// </summary>
        public bool activateProfile(MadVRProfile profile)
        {
            if (onConsole != null)
                onConsole("activateProfile: " + (profile != null ? profile.text : null));
            return (profile != null) && activateProfile(profile.group, profile.index);
        }

        /// <summary>
        /// The command is group, a dot, then profile, so both parts are trimmed and refused when
        /// empty or when they contain a dot. Example: group " 2 " and profile "1" send the command
        /// followed by "2.1", while group "a.b" is refused through onError.
        /// </summary>
        public bool activateProfile(string group, string profile)
        {
            if (onConsole != null)
                onConsole("activateProfile: " + group + "." + profile);
            var g = (group ?? String.Empty).Trim();
            var p = (profile ?? String.Empty).Trim();
            if ((g.Length == 0) || (p.Length == 0) || g.Contains(".") || p.Contains("."))
            {
                if (onError != null)
                    onError("Cannot activate a profile without a valid group '" + g + "' and profile '" + p + "'.");
                return false;
            }

            return send(MadVREnvy.cActivateProfileCommand + g + "." + p);
        }

        /// <summary>
        /// Needs enabled and a parseable MAC, which may come from Link or from the device's MAC
        /// response. It calls SOLNOTECUdp.wake with the MAC and host, passing 9 and 3, and reports
        /// success when that returns more than zero.
        /// </summary>
        public bool wake()
        {
            if (onConsole != null)
                onConsole("wake: " + mac);
            if (!enabled)
                return false;

            if (SOLNOTECUdp.parseMac(mac) == null)
            {
                if (onError != null)
                    onError("cannot wake madVR, no MAC address is known yet.");
                return false;
            }

            return SOLNOTECUdp.wake(mac, host, 9, 3, onConsole, onException) > 0;
        }

        /// <summary>
        /// Clears the partial text, the pending decoder bytes and the truncation flag together, so
        /// a new connection starts on a clean line boundary.
        /// </summary>
        private void resetReceiveBuffer()
        {
            if (onConsole != null)
                onConsole("SOLNOTECMadVR.resetReceiveBuffer()");
            lock (_receiveBuffer)
            {
                _receiveBuffer.Clear();
                _receiveDecoder.Reset();
                _truncating = false;
            }
        }

        /// <summary>
        /// Characters are buffered until a newline. The buffered text, minus its trailing CR and
        /// outer whitespace, then becomes one line, and empty lines are skipped. Example: receiving
        /// "A 1\r\nB" yields the line "A 1" and keeps "B" until its newline arrives. Lines are
        /// handled after the lock is released.
        /// </summary>
        private void emitRx(byte[] data)
        {
            if (onConsole != null)
                onConsole(String.Format("SOLNOTECMadVR.emitRx({0})", (data != null) ? data.Length : 0));
            if ((data == null) || (data.Length == 0))
                return;

            var lines = new List<string>();
            lock (_receiveBuffer)
            {
                // Decode so characters split across buffer boundaries are assembled.
                var chars = new char[_receiveDecoder.GetCharCount(data, 0, data.Length)];
                _receiveDecoder.GetChars(data, 0, data.Length, chars, 0);
                foreach (var c in chars)
                {
                    if (c == '\n')
                    {
                        var line = (_truncating) ? String.Empty : _receiveBuffer.ToString().TrimEnd('\r').Trim();
                        _receiveBuffer.Clear();
                        _truncating = false;
                        if (line.Length > 0)
                            lines.Add(line);
                        continue;
                    }

                    // Beyond 8192 buffered characters the rest is dropped, and _truncating makes
                    // the whole line be discarded at its newline instead of being handled cut
                    // short.
                    if (_receiveBuffer.Length < 8192)
                        _receiveBuffer.Append(c);
                    else
                        _truncating = true;
                }
            }

            foreach (var line in lines)
                handleLine(line);
        }

        /// <summary>
        /// Raises onMessage for every line, then dispatches on the keyword and ignores unknown
        /// keywords. onUpdate is raised once, and only if a setter reported a change. Any exception
        /// is reported through onException, so one bad line does not stop the others.
        /// </summary>
        private void handleLine(string line)
        {
            if (onConsole != null)
                onConsole("handleLine: " + line);
            try
            {
                if (onMessage != null)
                    onMessage(line);

                // Lines are keyword first, value after the first space.
                var index = line.IndexOf(' ');
                var keyword = (index < 0) ? line : line.Substring(0, index);
                var value = (index < 0) ? String.Empty : line.Substring(index + 1).Trim();
                var changed = false;

                switch (keyword)
                {
                    case MadVREnvy.cErrorResponse:
                        if (onError != null)
                            onError(line);
                        // An error ends the group whose profiles are being queried, so a failed
                        // query moves the poll on instead of stalling it; outside that phase
                        // finishGroup does nothing.
                        finishGroup();
                        break;
                    case MadVREnvy.cWelcomeResponse:
                        changed = envy.setOn();
                        break;
                    case MadVREnvy.cStandbyResponse:
                    case MadVREnvy.cPowerOffResponse:
                        changed = envy.setOff();
                        break;
                    case MadVREnvy.cNoSignalResponse:
                        changed = envy.setSignal(false, String.Empty);
                        break;
                    case MadVREnvy.cIncomingSignalInfoResponse:
                        // The non-short-circuit | runs both setters even when the first reports a
                        // change, so signal info also marks the device on.
                        changed = envy.setSignal(true, value) | envy.setOn();
                        break;
                    case MadVREnvy.cOutgoingSignalInfoResponse:
                        changed = envy.setOutgoing(value) | envy.setOn();
                        break;
                    case MadVREnvy.cAspectRatioResponse:
                        changed = envy.setAspectRatio(value);
                        break;
                    case MadVREnvy.cMaskingRatioResponse:
                        changed = envy.setMaskingRatio(value);
                        break;
                    case MadVREnvy.cActiveProfileResponse:
                    case MadVREnvy.cActivateProfileResponse:
                        changed = envy.setProfile(value);
                        break;
                    case MadVREnvy.cMacAddressResponse:
                        emitMacAddress(value);
                        break;
                    case MadVREnvy.cGroupResponse:
                        handleGroup(value);
                        break;
                    // When this response arrives, the groups collected so far are queued and the
                    // per-group profile queries begin.
                    case MadVREnvy.cListGroupsBeginResponse:
                        handleGroupsBegin();
                        break;
                    case MadVREnvy.cListProfileResponse:
                        handleProfile(value);
                        break;
                    case MadVREnvy.cListProfilesEndResponse:
                        handleProfilesEnd();
                        break;
                    // Any change to groups or profiles triggers a fresh poll, or a queued rerun if
                    // a poll is running.
                    case MadVREnvy.cCreateProfileGroupResponse:
                    case MadVREnvy.cDeleteProfileGroupResponse:
                    case MadVREnvy.cRenameProfileGroupResponse:
                    case MadVREnvy.cCreateProfileResponse:
                    case MadVREnvy.cDeleteProfileResponse:
                    case MadVREnvy.cRenameProfileResponse:
                        refreshProfiles();
                        break;
                }
                if (changed)
                {
                    if (onUpdate != null)
                        onUpdate(envy);
                }
            }
            catch (Exception e)
            {
                if (onException != null)
                    onException("unhandled exception while handling '" + line + "'", e);
            }
        }

        /// <summary>
        /// Records one group only while the group list is being collected, that is, while polling
        /// with no pending group. The id runs up to the first space and the quoted rest is the
        /// name, so `abc "Films"` gives id abc and name Films. A value with no space, or one
        /// starting with a space, is ignored.
        /// </summary>
        private void handleGroup(string value)
        {
            if (onConsole != null)
                onConsole("handleGroup: " + value);
            // Wire format "group_id "display name"".
            var index = value.IndexOf(' ');
            if (index <= 0)
                return;

            var id = value.Substring(0, index);
            var name = splitValue(value.Substring(index + 1));
            lock (_profiles)
            {
                if (!_pollingProfiles || (_pendingGroup != null))
                    return;
                _groups.Add(new MadVRProfileGroup { group = commandGroup(id), id = id, name = name });
            }
        }

        /// <summary>
        /// Copies the collected groups into the queue and advances. With no groups, advancePoll
        /// publishes empty lists at once. Ignored unless a poll is collecting groups.
        /// </summary>
        private void handleGroupsBegin()
        {
            if (onConsole != null)
                onConsole("SOLNOTECMadVR.handleGroupsBegin()");
            lock (_profiles)
            {
                if (!_pollingProfiles || (_pendingGroup != null))
                    return;

                _pendingGroups.Clear();
                foreach (var group in _groups)
                    _pendingGroups.Enqueue(group);
            }
            advancePoll();
        }

        /// <summary>
        /// Ends the current group's profile list and moves to the next group; ignored unless a
        /// group is pending.
        /// </summary>
        private void handleProfilesEnd()
        {
            if (onConsole != null)
                onConsole("SOLNOTECMadVR.handleProfilesEnd()");
            lock (_profiles)
            {
                if (!_pollingProfiles || (_pendingGroup == null))
                    return;
            }
            advancePoll();
        }

        /// <summary>
        /// Makes the same move as handleProfilesEnd, reached when an error response arrives.
        /// </summary>
        private void finishGroup()
        {
            if (onConsole != null)
                onConsole("SOLNOTECMadVR.finishGroup()");
            lock (_profiles)
            {
                if (!_pollingProfiles || (_pendingGroup == null))
                    return;
            }
            advancePoll();
        }

        /// <summary>
        /// If groups remain, it takes the next one and sends its profile query. Otherwise it copies
        /// the collected profiles and groups, clears the poll state and publishes the copies to the
        /// device model and onProfiles. Sending and publishing happen outside the lock.
        /// </summary>
        private void advancePoll()
        {
            if (onConsole != null)
                onConsole("SOLNOTECMadVR.advancePoll()");
            string nextGroup = null;
            List<MadVRProfile> results = null;
            List<MadVRProfileGroup> groups = null;
            var rerun = false;
            lock (_profiles)
            {
                if (!_pollingProfiles)
                    return;

                if (_pendingGroups.Count > 0)
                {
                    _pendingGroup = _pendingGroups.Dequeue();
                    nextGroup = _pendingGroup.group;
                }
                else
                {
                    // Copies are published so that a later poll clearing the shared lists does not
                    // change what handlers hold.
                    results = new List<MadVRProfile>(_profiles);
                    groups = new List<MadVRProfileGroup>(_groups);
                    rerun = _pollQueued;
                    _pendingGroup = null;
                    _pollingProfiles = false;
                    _pollQueued = false;
                }
            }

            if (nextGroup != null)
            {
                send(MadVREnvy.cQueryProfilesCommand + nextGroup, true);
                return;
            }

            envy.setProfiles(results, groups);
            if (onProfiles != null)
                onProfiles(results);

            // A caller triggered refresh happened mid poll, run again so it takes effect.
            if (rerun)
                beginProfilePoll(false);
        }

        /// <summary>
        /// Keeps a profile only if its group id matches the pending group, ignoring case. The group
        /// id is everything before the last underscore and the index is the trailing digits.
        /// Example: `abc_3 "Movie"` gives group id abc, index 3 and name Movie. `abc_x` has no
        /// trailing digits and is ignored, as is an id without an underscore after its first
        /// character.
        /// </summary>
        private void handleProfile(string value)
        {
            if (onConsole != null)
                onConsole("handleProfile: " + value);
            // Wire format "groupid_index "name"".
            var index = value.IndexOf(' ');
            if (index <= 0)
                return;

            var id = value.Substring(0, index);
            var name = splitValue(value.Substring(index + 1));
            var i = id.LastIndexOf('_');
            var groupId = (i > 0) ? id.Substring(0, i) : String.Empty;

            var position = id.Length;
            while ((position > 0) && Char.IsDigit(id[position - 1]))
                position--;
            var profileIndex = id.Substring(position);
            if ((groupId.Length == 0) || (profileIndex.Length == 0))
                return;

            lock (_profiles)
            {
                // Only track profiles belonging to the group currently being polled.
                if (!_pollingProfiles || (_pendingGroup == null) ||
                    !String.Equals(_pendingGroup.id, groupId, StringComparison.OrdinalIgnoreCase))
                    return;

                _profiles.Add(new MadVRProfile
                {
                    group = _pendingGroup.group,
                    groupId = groupId,
                    groupName = _pendingGroup.name,
                    id = id,
                    index = profileIndex,
                    name = name
                });
            }
        }

        /// <summary>
        /// Maps a group id to the group text used in commands, ignoring case. The two known ids map
        /// to their constants. An id that starts with the menu prefix and is longer than 18
        /// characters loses its first 18. Anything else is returned trimmed, and null gives an
        /// empty string.
        /// </summary>
        public static string commandGroup(string id)
        {
            var groupId = (id ?? String.Empty).Trim();
            if (String.Equals(groupId, MadVREnvy.cProfileGroupId, StringComparison.OrdinalIgnoreCase))
                return MadVREnvy.cProfileGroup;
            if (String.Equals(groupId, MadVREnvy.cMenuGroupId, StringComparison.OrdinalIgnoreCase))
                return MadVREnvy.cMenuGroup;
            if (groupId.StartsWith(MadVREnvy.cMenuGroupPrefix, StringComparison.OrdinalIgnoreCase) &&
                (groupId.Length > 18))
                return groupId.Substring(18);
            return groupId;
        }

        /// <summary>
        /// Trims the value and removes one pair of surrounding double quotes, so ` "My Group" `
        /// gives My Group; inner quotes stay, and a lone quote character is returned as it is.
        /// </summary>
        private string splitValue(string value)
        {
            if (onConsole != null)
                onConsole("splitValue: " + value);
            var text = (value ?? String.Empty).Trim();
            if ((text.Length >= 2) && (text[0] == '"') && (text[text.Length - 1] == '"'))
                return text.Substring(1, text.Length - 2);
            return text;
        }

        /// <summary>
        /// Stores a MAC reported by the device and raises onMacAddress only when it parses and its
        /// value differs from the stored one. The comparison uses the parsed bytes, not the text.
        /// </summary>
        private void emitMacAddress(string value)
        {
            if (onConsole != null)
                onConsole("emitMacAddress: " + value);
            var text = (value ?? String.Empty).Trim();
            var current = SOLNOTECUdp.parseMac(mac);
            var received = SOLNOTECUdp.parseMac(text);
            if ((received == null) || ((current != null) &&
                (BitConverter.ToString(received) == BitConverter.ToString(current))))
                return;

            this.mac = text;
            if (onMacAddress != null)
                onMacAddress(text);
        }

        /// <summary>
        /// Wired as the tcp's onInvalidAddress callback. It logs the exception message and raises
        /// onInvalidAddress without passing the exception on.
        /// </summary>
        private void emitInvalidAddress(Exception e)
        {
            if (onConsole != null)
                onConsole("emitInvalidAddress('" + host + "'): " + ((e != null) ? e.Message : null));
            if (onInvalidAddress != null)
                onInvalidAddress();
        }
    }
}
