/*
 * SOLNOTECMadVR and MadVREnvy on real sockets against a peer of the test's own on 127.0.0.1:
 * line framing and keyword dispatch, the profile poll, heartbeat and reconnect, power states,
 * command groups and the status setters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SOLNOTEC.BaseClass.EntityModel;
using SOLNOTEC.Devices;
using Xunit;

namespace Tests
{
    /// <summary>
    /// A listener standing for the Envy: collects the lines the driver sends and sends raw text.
    /// </summary>
    public sealed class Peer : IDisposable
    {
        /// <summary>
        /// Port 0 lets the OS pick a free loopback port, and Port reads that choice back from the
        /// started listener, so no test depends on a fixed port.
        /// </summary>
        private readonly TcpListener mListener = new TcpListener(IPAddress.Loopback, 0);
        private readonly List<string> mLines = new List<string>();
        private TcpClient mClient;

        public Peer()
        {
            mListener.Start();
        }

        public int Port => ((IPEndPoint)mListener.LocalEndpoint).Port;

        public void Accept()
        {
            // Waits up to 10 seconds for the driver to connect and fails the test otherwise.
            // Calling it again after Drop accepts the driver's reconnection and replaces mClient.
            Task<TcpClient> accept = mListener.AcceptTcpClientAsync();
            Assert.True(accept.Wait(10000), "no connection");
            mClient = accept.Result;
            // The reader thread keeps this local rather than the field, so a later Accept starts a
            // fresh reader and the old one never reads the new socket.
            TcpClient client = mClient;
            // Splits the byte stream on newline and strips one trailing carriage return, so CRLF
            // and bare LF lines are recorded alike. A closed or failed socket ends the loop
            // through the empty catch, and the background flag keeps the thread from holding the
            // test process open.
            new Thread(() =>
            {
                StringBuilder line = new StringBuilder();
                byte[] buffer = new byte[1024];
                int n;
                try
                {
                    while ((n = client.GetStream().Read(buffer, 0, buffer.Length)) > 0)
                        foreach (char c in Encoding.UTF8.GetString(buffer, 0, n))
                            if (c == '\n') { lock (mLines) mLines.Add(line.ToString().TrimEnd('\r')); line.Clear(); }
                            else line.Append(c);
                }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Writes raw text with no terminator added, so a test can split one line across several
        /// sends or pack several lines into one.
        /// </summary>
        public void Send(string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            mClient.GetStream().Write(bytes, 0, bytes.Length);
        }

        public int Count(string line)
        {
            lock (mLines) return mLines.Count(l => l == line);
        }

        /// <summary>
        /// Polls until the line has arrived at least the given number of times. For example,
        /// Received("EnumProfileGroups", 2) needs a second request.
        /// </summary>
        public bool Received(string line, int times = 1, int milliseconds = 10000) => Wait.Until(() => Count(line) >= times, milliseconds);

        public void Drop() => mClient.Close();

        public void Dispose()
        {
            mClient?.Close();
            mListener.Stop();
        }
    }

    public class MadVRTests
    {
        [Fact]
        public void Lines_AreFramedAcrossReads_DispatchedByKeyword_AndOverlongLinesDropped()
        {
            using Peer peer = new Peer();
            using SOLNOTECMadVR madvr = new SOLNOTECMadVR();
            // Interlocked keeps the count correct whatever thread calls onUpdate.
            int updates = 0;
            madvr.onUpdate = d => Interlocked.Increment(ref updates);
            madvr.Link("127.0.0.1", peer.Port);
            peer.Accept();
            // Linking alone is expected to make the driver ask for the active profile and the
            // profile groups.
            Assert.True(peer.Received("GetActiveProfile"));
            Assert.True(peer.Received("EnumProfileGroups"));

            // One line is spread over two sends with pauses, so the driver must buffer partial
            // text. It completes as AspectRatio 3840:2160 2.350 235, whose second field, 2.350,
            // becomes the ratio.
            peer.Send("AspectRatio 3840:2160 2.3");
            Thread.Sleep(100);
            peer.Send("50 235\r\nMaskingRa");
            Thread.Sleep(100);
            // MaskingRatio ends in a bare LF, the Unknown line and the empty line must be ignored,
            // and NoSignal clears hasSignal.
            peer.Send("tio 2.40\nUnknown 1 2\r\n\r\nOutgoingSignalInfo 4k HDR\r\nNoSignal\r\n");
            Assert.True(Wait.Until(() => madvr.envy.outgoing == "4k HDR"));
            Assert.Equal("2.350", madvr.envy.aspectRatio);
            Assert.Equal("2.40", madvr.envy.maskingRatio);
            Assert.False(madvr.envy.hasSignal);

            int before = updates;
            // The 9000-character line must be discarded whole, so its trailing AspectRatio 9.99
            // never applies, while the next line still parses.
            peer.Send(new string('x', 9000) + " AspectRatio a 9.99\r\nAspectRatio a 1.85\r\n");
            Assert.True(Wait.Until(() => madvr.envy.aspectRatio == "1.85"));
            peer.Send("AspectRatio a 1.85\r\nMacAddress 00-11-22-33-44-55\r\n");
            Assert.True(Wait.Until(() => madvr.mac == "00-11-22-33-44-55"));
            // Only the change to 1.85 counts. The repeated 1.85 and the MacAddress line add no
            // further update.
            Assert.Equal(before + 1, updates);
        }

        [Fact]
        public void ProfilePoll_CollectsGroupsThenProfiles_ErrorMovesOn_AndARefreshDuringAPollRunsAgain()
        {
            using Peer peer = new Peer();
            using SOLNOTECMadVR madvr = new SOLNOTECMadVR();
            List<List<MadVRProfile>> published = new List<List<MadVRProfile>>();
            madvr.onProfiles = list => { lock (published) published.Add(list); };
            madvr.Link("127.0.0.1", peer.Port);
            peer.Accept();
            Assert.True(peer.Received("EnumProfileGroups"));

            // ProfileGroup. ends the group list. customProfileGroup1 becomes command group 1 and
            // sourceProfileGroup becomes SOURCE, which is why the driver next asks for
            // EnumProfiles 1.
            peer.Send("ProfileGroup customProfileGroup1 \"Movies\"\r\nProfileGroup sourceProfileGroup \"Source\"\r\nProfileGroup.\r\n");
            Assert.True(peer.Received("EnumProfiles 1"));
            // Only customProfileGroup1_1 should survive. The group-2 profile is not in group 1,
            // the _x index is not accepted, and CreateProfile is not a Profile line.
            peer.Send("Profile customProfileGroup1_1 \"Day\"\r\nProfile customProfileGroup2_1 \"Other\"\r\nProfile customProfileGroup1_x \"Bad\"\r\nCreateProfile customProfileGroup1_2\r\nProfile.\r\n");
            Assert.True(peer.Received("EnumProfiles SOURCE"));
            // An ERROR reply to the SOURCE request must end that group rather than stall the poll,
            // after which the collected list is published exactly once.
            peer.Send("ERROR \"no profiles\"\r\n");

            Assert.True(Wait.Until(() => published.Count == 1));
            MadVRProfile day = published[0].Single();
            // text joins the group name and the profile name with a colon and a space.
            Assert.Equal(("1", "1", "Movies", "Day", "Movies: Day"), (day.group, day.index, day.groupName, day.name, day.text));
            Assert.Equal(new[] { "1", "SOURCE" }, madvr.envy.groups.Select(g => g.group));
            // A second EnumProfileGroups is expected after this poll, so the poll starts over once
            // more.
            Assert.True(peer.Received("EnumProfileGroups", 2));
        }

        [Fact]
        public void Heartbeat_GoesOutEvery15Seconds_AndALostConnectionIsOffThenReconnected()
        {
            using Peer peer = new Peer();
            using SOLNOTECMadVR madvr = new SOLNOTECMadVR();
            madvr.Link("127.0.0.1", peer.Port);
            peer.Accept();
            Assert.True(Wait.Until(() => madvr.envy.power.state == SOLNOTECDevicePowerState.On));
            // No heartbeat arrives in the first 12 seconds and one arrives within the next 6, so
            // the first heartbeat falls between 12 and 18 seconds after connecting.
            Assert.False(peer.Received("Heartbeat", 1, 12000));
            Assert.True(peer.Received("Heartbeat", 1, 6000));

            // Closing the peer's side must report Off. The driver must then reconnect by itself,
            // which the second Accept waits for.
            peer.Drop();
            Assert.True(Wait.Until(() => madvr.envy.power.state == SOLNOTECDevicePowerState.Off));
            peer.Accept();
            Assert.True(Wait.Until(() => madvr.envy.power.state == SOLNOTECDevicePowerState.On));
        }

        [Fact]
        public void Power_WakeNeedsAMac_TransitionsSettleOnTheDevicesReports()
        {
            List<string> errors = new List<string>();
            using (SOLNOTECMadVR unknown = new SOLNOTECMadVR { onError = errors.Add })
            {
                // Without a MAC the state stays Off, and exactly one error mentioning the missing
                // MAC is reported.
                unknown.envy.power.onOn();
                Assert.Equal(SOLNOTECDevicePowerState.Off, unknown.envy.power.state);
                Assert.Contains("no MAC address", errors.Single());
            }

            using Peer peer = new Peer();
            using SOLNOTECMadVR madvr = inStandby(peer);

            madvr.envy.power.onOn();
            // onOn moves the state to PoweringOn at once, before any reply from the device.
            Assert.Equal(SOLNOTECDevicePowerState.PoweringOn, madvr.envy.power.state);
            // After a toggle during PoweringOn, the peer reports Standby and then WELCOME, and the
            // state ends On.
            madvr.envy.power.onToggle();
            peer.Send("Standby\r\nWELCOME\r\n");
            Assert.True(Wait.Until(() => madvr.envy.power.state == SOLNOTECDevicePowerState.On));

            madvr.envy.power.onToggle();
            Assert.Equal(SOLNOTECDevicePowerState.PoweringOff, madvr.envy.power.state);
            // A second toggle while PoweringOff must not send PowerOff again, which the single
            // count below checks.
            madvr.envy.power.onToggle();
            Assert.True(peer.Received("PowerOff"));
            // The peer echoing PowerOff is the report that settles the state on Off.
            peer.Send("PowerOff\r\n");
            Assert.True(Wait.Until(() => madvr.envy.power.state == SOLNOTECDevicePowerState.Off));
            Assert.Equal(1, peer.Count("PowerOff"));
        }

        [Fact]
        public void Power_OnWithoutAnAnswerFallsBackToOffAfter90Seconds()
        {
            using Peer peer = new Peer();
            using SOLNOTECMadVR madvr = inStandby(peer);

            madvr.envy.power.onOn();
            // With no reply, PoweringOn must hold for 85 seconds and then give way to Off within
            // the next 10, around the 90-second mark.
            Assert.False(Wait.Until(() => madvr.envy.power.state != SOLNOTECDevicePowerState.PoweringOn, 85000));
            Assert.True(Wait.Until(() => madvr.envy.power.state == SOLNOTECDevicePowerState.Off, 10000));
        }

        /// <summary>
        /// Linked with a known MAC, connected, and put in standby by the peer.
        /// </summary>
        private static SOLNOTECMadVR inStandby(Peer peer)
        {
            SOLNOTECMadVR madvr = new SOLNOTECMadVR();
            // The MAC argument gives power-on an address to wake, unlike the unlinked instance in
            // the test above.
            madvr.Link("127.0.0.1", peer.Port, "00:11:22:33:44:55");
            peer.Accept();
            // Standby from the peer is what puts the connected driver in Off.
            peer.Send("Standby\r\n");
            Assert.True(Wait.Until(() => madvr.envy.power.state == SOLNOTECDevicePowerState.Off));
            return madvr;
        }

        [Fact]
        public void CommandGroup_MapsKnownAndCustomGroupIds()
        {
            // Ids are trimmed and matched regardless of case. Custom groups map to their trailing
            // number, a bare customProfileGroup stays as given, other ids come back trimmed, and
            // null becomes empty.
            Assert.Equal("SOURCE", SOLNOTECMadVR.commandGroup(" SourceProfileGroup "));
            Assert.Equal("DISPLAY", SOLNOTECMadVR.commandGroup("displayprofilegroup"));
            Assert.Equal("12", SOLNOTECMadVR.commandGroup("customProfileGroup12"));
            Assert.Equal("customProfileGroup", SOLNOTECMadVR.commandGroup("customProfileGroup"));
            Assert.Equal("other", SOLNOTECMadVR.commandGroup(" other "));
            Assert.Equal(string.Empty, SOLNOTECMadVR.commandGroup(null));
        }

        [Fact]
        public void StatusSetters_ReportOnlyRealChanges()
        {
            MadVREnvy envy = new SOLNOTECMadVR().envy;
            // Each setter returns true only when the stored value changes.
            Assert.True(envy.setSignal(true, "4k"));
            Assert.False(envy.setSignal(true, "4k"));
            // Losing the signal also clears the incoming description.
            Assert.True(envy.setSignal(false, "4k"));
            Assert.Equal(string.Empty, envy.incoming);
            // From a spaced value the second field, 1.78, is taken. The value with a leading space
            // is asserted to be stored unchanged, space included.
            Assert.True(envy.setAspectRatio("a 1.78 b"));
            Assert.Equal("1.78", envy.aspectRatio);
            Assert.True(envy.setAspectRatio(" 1.78"));
            Assert.Equal(" 1.78", envy.aspectRatio);
            // Runs of spaces collapse and the ends are trimmed, so the same text a second time
            // reports no change.
            Assert.True(envy.setProfile("  Day   mode "));
            Assert.False(envy.setProfile("Day mode"));
            Assert.Equal("Day mode", envy.profile);
            Assert.True(envy.setOn());
            Assert.False(envy.setOn());
            Assert.True(envy.setOff());
            Assert.False(envy.setOff());
        }
    }
}
