/*
 * The support pieces through their public calls: the analog level, UDP broadcast to a loopback
 * address, the firmware version from the console's ver reply, and MAC parsing.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Crestron.SimplSharp;
using SOLNOTEC.License;
using SOLNOTEC.Support;
using Xunit;

namespace Tests
{
    public class SupportTests
    {
        [Fact]
        public void Analog_RaiseRepeatsToTheLimit_LowerStopsOnRelease_AndRampReachesItsTarget()
        {
            using SOLNOTECAnalog analog = new SOLNOTECAnalog { Max = 5, startTimer = 10, incrementTimer = 10 };
            // Values reported through onAnalog; the first five are checked at the end.
            List<ushort> values = new List<ushort>();
            analog.onAnalog += v => { lock (values) values.Add(v); };

            // With 10 ms timers, a held Raise steps one at a time up to Max 5, reporting 1 through
            // 5.
            analog.Raise(true);
            Assert.True(Wait.Until(() => analog.uShortValue == 5));
            analog.Raise(false);
            // Pressing Raise again while already at Max leaves the value at 5.
            analog.Raise(true);
            Assert.Equal(5, analog.uShortValue);

            // A 60-second start delay means Lower steps once on the press, from 5 to 4, and the
            // release comes before any repeat.
            analog.startTimer = 60000;
            analog.Lower(true);
            analog.Lower(false);
            Assert.Equal(4, analog.uShortValue);

            // Ramp moves the value from 1 toward 4 by itself. After a new Ramp(0), Stop must
            // freeze the value, which is checked over one second.
            analog.updateAnalog(1);
            analog.Ramp(4);
            Assert.True(Wait.Until(() => analog.uShortValue == 4, 5000));
            analog.Ramp(0);
            analog.Stop();
            ushort stopped = analog.uShortValue;
            Assert.False(Wait.Until(() => analog.uShortValue != stopped, 1000));
            lock (values) Assert.Equal(new ushort[] { 1, 2, 3, 4, 5 }, values.GetRange(0, 5));
        }

        [Fact]
        public void Analog_ConvertsAndScales()
        {
            // Levels convert between 0–100 and 0–65535. Negatives clamp to 0, 100 maps to 65535,
            // and 50 round-trips through 32900.
            Assert.Equal(32900, SOLNOTECAnalog.ToCrestron(50));
            Assert.Equal(0, SOLNOTECAnalog.ToCrestron(-3));
            Assert.Equal(65535, SOLNOTECAnalog.ToCrestron(100));
            Assert.Equal(50, SOLNOTECAnalog.FromCrestron(32900));
            Assert.Equal(100, SOLNOTECAnalog.FromCrestron(65535));
            Assert.Equal(50, SOLNOTECAnalog.Scale(5, 0, 10, 0, 100));
            // An empty input range, 1 to 1, gives the output minimum, 7.
            Assert.Equal(7, SOLNOTECAnalog.Scale(5, 1, 1, 7, 9));
        }

        [Fact]
        public void Broadcast_SendsTheTextToTheAddressAndPort()
        {
            using UdpClient receiver = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            using SOLNOTECBroadcast broadcast = new SOLNOTECBroadcast(((IPEndPoint)receiver.Client.LocalEndPoint).Port);
            List<string> errors = new List<string>();
            broadcast.onException = (area, ex) => errors.Add(area);

            // The datagram waits in the receiver's socket, so a receive started after Send still
            // gets it. The payload is read as ASCII.
            broadcast.Send("hello", IPAddress.Loopback);
            Task<UdpReceiveResult> received = receiver.ReceiveAsync();
            Assert.True(received.Wait(5000));
            Assert.Equal("hello", Encoding.ASCII.GetString(received.Result.Buffer));

            // A null address is reported once through onException rather than thrown.
            broadcast.Send("hello", null);
            Assert.Single(errors);
        }

        [Fact]
        public void Version_ComesFromTheVerReply_AndIsUnknownWithoutOne()
        {
            // With no console hook there is no ver reply, so version is empty, and atLeast with
            // true as its third argument returns true.
            CrestronConsole.ControlSystem = null;
            Assert.Equal(string.Empty, SOLNOTECHomeVersion.version());
            Assert.True(SOLNOTECHomeVersion.atLeast(1, 0, true));

            // From this reply the version is 2.4.1, not the bracketed v2.8. atLeast then compares
            // the major number first and the minor number second.
            CrestronConsole.ControlSystem = command => command == "ver" ? "CP4 Cntrl Eng [v2.8] Processor (1) - 2.4.1 (Jan 1 2026)" : null;
            try
            {
                Assert.Equal("2.4.1", SOLNOTECHomeVersion.version());
                Assert.True(SOLNOTECHomeVersion.atLeast(2, 4));
                Assert.True(SOLNOTECHomeVersion.atLeast(1, 9));
                Assert.False(SOLNOTECHomeVersion.atLeast(2, 5));
                Assert.False(SOLNOTECHomeVersion.atLeast(3, 0));
            }
            finally
            {
                // The console hook is static, so it is reset for later tests, which this assembly
                // runs one at a time.
                CrestronConsole.ControlSystem = null;
            }
        }

        [Fact]
        public void ParseMac_TakesDashOrColonForms_AndRefusesTheRest()
        {
            // Accepts surrounding spaces, either hex case, and six groups joined all by colons or
            // all by dashes. Null, empty, five groups, mixed separators, non-hex digits and no
            // separators all give null.
            Assert.Equal(new byte[] { 0, 0x1A, 0x2B, 0x3C, 0x4D, 0x5E }, SOLNOTECUdp.parseMac(" 00:1a:2B:3C:4D:5E "));
            Assert.Equal(new byte[] { 0, 0x1A, 0x2B, 0x3C, 0x4D, 0x5E }, SOLNOTECUdp.parseMac("00-1A-2B-3C-4D-5E"));
            foreach (string bad in new[] { null, "", "00:1A:2B:3C:4D", "00:1A-2B:3C:4D:5E", "00:1A:2B:3C:4D:5G", "001A2B3C4D5E" })
                Assert.Null(SOLNOTECUdp.parseMac(bad));
        }
    }
}
