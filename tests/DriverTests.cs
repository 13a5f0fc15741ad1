/*
 * The driver's jobs as the host sees them: the Extension configured through the host stand-in and
 * linked to the Envy stand-in on 127.0.0.1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass.EntityModel;
using SOLNOTEC.License;
using SOLNOTEC.SDK.MadVR.Envy;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Each test builds its own Host and, where a link is needed, its own Envy on 127.0.0.1. The
    /// only state passed between hosts is the Kept dictionary, which a test copies into a second
    /// Host, and the debug flag files on disk.
    /// </summary>
    public class DriverTests
    {
        [Fact]
        public void Load_DeclaresPromptsAndSavedKeys_AndShowsTheVideoServer()
        {
            using Host host = new Host();
            // The definition is read straight after construction, with no Apply, so these items
            // are what the driver declares at load.
            List<ConfigurationItem> items = host.Driver.ConfigurationController.Args.Definition.Items;

            // Assert.Equal compares the sequences in order, so the prompts must keep this order.
            // profiles and profilesChoices hold saved data (see the Kept checks further down),
            // which is why profilesChoices is hidden.
            Assert.Equal(new[] { "IP_ADDRESS", "TCP_PORT", "LICENSE_KEY", "profiles", "profilesChoices" }, items.Select(i => i.Id));
            // The default is compared with a long, so it must be boxed as a long; a boxed int
            // 44077 would not equal 44077L.
            Assert.Equal(44077L, items.Single(i => i.Id == "TCP_PORT").DefaultValue.Value);
            Assert.True(items.Single(i => i.Id == "profilesChoices").Hidden);
            // Both sides are sorted, so only the set of names is checked. There is no Profile
            // action yet because no profile list has been received.
            string[] actions = { "powerOn", "powerOff", "powerToggle", "up", "down", "left", "right", "select", "menu", "settings", "back", "info", "exit", "red", "green", "blue", "yellow" };
            Assert.Equal(actions.OrderBy(a => a), host.Driver.Actions.Select(a => a.Name).OrderBy(a => a));
            // Before any link, power reads Off and Licensed false, because the licence key always
            // refuses.
            Assert.Equal("Off", host.Property("powerState"));
            Assert.Equal("Crestron", host.Property("manufacturer"));
            Assert.Equal("input=Input (Video/Audio), output=Output (Video/Audio)", host.Property("mediaNodes"));
            Assert.Contains("Hdmi", (string)host.Property("mediaConnectors"));
            Assert.Equal("output<-video input audio input", host.Property("mediaActiveRoutes"));
            Assert.Equal(false, host.Property("Licensed"));
            Assert.Equal(true, host.Property("Enabled"));
            // Features the video server does not declare are absent rather than empty, so Property
            // gives null.
            Assert.Null(host.Property("playbackFeatures"));
            Assert.Null(host.Property("webConfigurable"));
        }

        [Fact]
        public void Configure_LinksToTheAddress_OnceForTheSameAddress_AndNotForAnEmptyOne()
        {
            using Envy envy = new Envy();
            using Host host = new Host();

            // An empty address is stored as the host but opens no connection.
            host.Apply("", envy.Device.Port);
            Assert.Equal(string.Empty, host.Envy.madvr.host);

            host.Apply("127.0.0.1", envy.Device.Port);
            // Wait.Until is used as a bool probe: it is true once the condition holds and false if
            // it never does within the limit, given in milliseconds where one is passed.
            Assert.True(Wait.Until(() => host.Envy.madvr.isConnected));
            host.Apply("127.0.0.1", envy.Device.Port);
            // A second Apply with the same address must not reconnect. The Envy log must show only
            // one "connection open " line for a whole second, so a false result is the pass.
            Assert.False(Wait.Until(() => envy.Starting("connection open ") > 1, 1000));
        }

        [Fact]
        public void Status_OnConnectTheStateIsQueried_AndStatusLinesReachTheHostWhileLicensed()
        {
            using Envy envy = new Envy();
            using Host host = new Host(new LicensedExtension());
            // LicensedExtension reports a granted licence, so status lines reach the host
            // properties.
            host.Apply("127.0.0.1", envy.Device.Port);

            // These values come from the state query sent on connect. The check waits for both the
            // signal line and the masking ratio before reading the aspect ratio.
            Assert.True(Wait.Until(() => host.Envy.incoming.StartsWith("3840x2160") && host.Envy.maskingRatio == "2.400"));
            // 1.778 matches 3840/2160 written to three decimal places.
            Assert.Equal("1.778", host.Envy.aspectRatio);
            Assert.True(Wait.Until(() => (string)host.Property("powerState") == "On"));
            Assert.Equal(true, host.Property("Licensed"));

            // Notify sends the line to every connection as if the device had sent it. Standby
            // turns power Off and clears the incoming signal.
            envy.Device.Notify("Standby");
            Assert.True(Wait.Until(() => (string)host.Property("powerState") == "Off"));
            Assert.Equal(string.Empty, host.Envy.incoming);
            // A signal line while Off brings power back to On.
            envy.Device.Notify("IncomingSignalInfo 1920x1080 50p");
            Assert.True(Wait.Until(() => (string)host.Property("powerState") == "On" && host.Envy.incoming == "1920x1080 50p"));
            // The run of spaces in the line is stored as a single space, and the quotes around the
            // name are kept.
            envy.Device.Notify("ActiveProfile customProfileGroup2_1   \"Sports\"");
            Assert.True(Wait.Until(() => host.Envy.profile == "customProfileGroup2_1 \"Sports\""));
        }

        [Fact]
        public void Profiles_BecomeTheProfileChoices_AreKept_AndAreOfferedAtTheNextStart()
        {
            // kept is declared outside the first using block so the saved values outlive that Host
            // and Envy and can seed the next Host.
            Dictionary<string, string> kept;
            using (Envy envy = new Envy())
            using (Host host = new Host())
            {
                host.Apply("127.0.0.1", envy.Device.Port);
                // The Profile action appears only once the profile list has arrived, so the test
                // waits for it.
                Assert.True(Wait.Until(() => host.Driver.Actions.Any(a => a.Name == "Profile")));
                DriverEntityAction action = host.Driver.Actions.Single(a => a.Name == "Profile");
                Assert.Equal("Profile_Choices", action.ChoicesPropertyName);
                IEnumerable<DriverEntityAvailableValue> choices = (IEnumerable<DriverEntityAvailableValue>)host.Property("Profile_Choices");
                // A group has its number as key and its name as text, while a profile has "group
                // profile" as key and "group: profile" as text. For example, key "1 2" reads
                // "Movies: Night", which the selection test below maps to customProfileGroup1_2.
                Assert.Equal("1=Movies, 1 1=Movies: Day, 1 2=Movies: Night, 1 3=Movies: Cinema Scope, 2=Television, 2 1=Television: Sports, 2 2=Television: News", string.Join(", ", choices));
                // The choices are saved a little after the action appears, so the test waits for
                // the saved key before copying Kept.
                Assert.True(Wait.Until(() => host.Kept.ContainsKey("profilesChoices")));
                kept = host.Kept;
            }

            using Host again = new Host(kept: kept);
            // The first Envy is gone, so no profile list can arrive. Contains is checked at once,
            // without waiting, so the Profile action is rebuilt from the kept profilesChoices
            // during construction or Apply.
            again.Apply("127.0.0.1", 1);
            Assert.Contains(again.Driver.Actions, a => a.Name == "Profile");
        }

        [Fact]
        public void SelectProfile_ByKeyOrText_ActivatesIt_AndAGroupKeySendsNothing()
        {
            using Envy envy = new Envy();
            using Host host = new Host();
            host.Apply("127.0.0.1", envy.Device.Port);
            Assert.True(Wait.Until(() => host.Driver.Actions.Any(a => a.Name == "Profile")));

            // A choice works by its key ("1 2" gives customProfileGroup1_2) or by its text
            // ("Television: News" gives customProfileGroup2_2).
            host.Driver.ExecuteAction("Profile", "1 2");
            Assert.True(envy.Logged("ActivateProfile customProfileGroup1_2"));
            host.Driver.ExecuteAction("Profile", "Television: News");
            Assert.True(envy.Logged("ActivateProfile customProfileGroup2_2"));
            // Group keys, group names and unknown text send nothing. This is shown by the active
            // profile staying customProfileGroup2_2 for a whole second.
            host.Driver.ExecuteAction("Profile", "1");
            host.Driver.ExecuteAction("Profile", "Movies");
            host.Driver.ExecuteAction("Profile", "no such profile");
            Assert.False(Wait.Until(() => envy.Device.ActiveProfile != "customProfileGroup2_2", 1000));
        }

        [Fact]
        public void Power_OffSendsPowerOff_OnWakesTheEnvyByItsMac_AndToggleSwitches()
        {
            using Envy envy = new Envy();
            using Host host = new Host();
            host.Apply("127.0.0.1", envy.Device.Port);
            // The MAC the device reports is kept in dash form. Power must be On here so that
            // powerToggle below switches it off.
            Assert.True(Wait.Until(() => host.Envy.madvr.mac == "00-1A-2B-3C-4D-5E" && host.Envy.power.state == SOLNOTECDevicePowerState.On));

            // With power On, toggle sends PowerOff. The device then drops the connection and the
            // driver sees Off.
            host.Driver.ExecuteAction("powerToggle", "");
            Assert.True(envy.Logged("PowerOff"));
            Assert.True(Wait.Until(() => host.Envy.power.state == SOLNOTECDevicePowerState.Off && !host.Envy.madvr.isConnected));

            // powerOn sets PoweringOn at once, since it is checked without waiting. It then wakes
            // the device by its MAC, which the Envy logs as "wake". Reaching On again gets a
            // longer limit because the link has to be re-established.
            host.Driver.ExecuteAction("powerOn", "");
            Assert.Equal(SOLNOTECDevicePowerState.PoweringOn, host.Envy.power.state);
            Assert.True(envy.Logged("wake"));
            Assert.True(Wait.Until(() => host.Envy.power.state == SOLNOTECDevicePowerState.On, 15000));
            Assert.Equal("On", envy.Device.Power);
        }

        [Fact]
        public void MenuButtons_SendTheirKeyPressCodes_AndAReleaseSendsNothing()
        {
            using Envy envy = new Envy();
            using Host host = new Host();
            host.Apply("127.0.0.1", envy.Device.Port);
            Assert.True(Wait.Until(() => host.Envy.madvr.isConnected));

            // "Low" is a release and sends nothing. The count of KeyPress 48 at the end is 1,
            // coming only from the "Pulse" in the loop.
            host.Driver.ExecuteAction("up", "Low");
            // Each menu button maps to the KeyPress code the Envy must receive.
            var keys = new Dictionary<string, string> { { "up", "48" }, { "down", "80" }, { "left", "81" }, { "right", "79" }, { "select", "76" }, { "menu", "12" }, { "settings", "141" }, { "back", "160" }, { "info", "13" } };
            foreach (KeyValuePair<string, string> key in keys)
            {
                host.Driver.ExecuteAction(key.Key, "Pulse");
                Assert.True(envy.Logged("KeyPress " + key.Value), key.Key);
            }
            // exit sends CloseLastWindow rather than a key press.
            host.Driver.ExecuteAction("exit", "");
            Assert.True(envy.Logged("CloseLastWindow"));
            Assert.Equal(1, envy.Count("KeyPress 48"));
        }

        [Fact]
        public void ColourButtons_SendKeyPress640To643()
        {
            using Envy envy = new Envy();
            using Host host = new Host();
            host.Apply("127.0.0.1", envy.Device.Port);
            Assert.True(Wait.Until(() => host.Envy.madvr.isConnected));

            // The colours map in order to 640 + index: red 640, green 641, blue 642, yellow 643.
            string[] colours = { "red", "green", "blue", "yellow" };
            for (int i = 0; i < colours.Length; i++)
            {
                host.Driver.ExecuteAction(colours[i], "High");
                Assert.True(envy.Logged("KeyPress " + (640 + i)), colours[i]);
            }
        }

        [Fact]
        public void MacAddress_IsKeptUnderProfiles_AndHandedToTheNextLink()
        {
            Dictionary<string, string> kept;
            using (Envy envy = new Envy())
            using (Host host = new Host())
            {
                host.Apply("127.0.0.1", envy.Device.Port);
                // The MAC is saved under the "profiles" key of the kept values.
                Assert.True(Wait.Until(() => host.Kept.TryGetValue("profiles", out string mac) && mac == "00-1A-2B-3C-4D-5E"));
                kept = host.Kept;
            }

            using Host again = new Host(kept: kept);
            // Nothing can report a MAC here, so the MAC read right after Apply comes from the kept
            // values.
            again.Apply("127.0.0.1", 1);
            Assert.Equal("00-1A-2B-3C-4D-5E", again.Envy.madvr.mac);
        }

        [Fact]
        public void Licence_KeyIsRefusedAndReportedOnEveryApply_AndALicenceChangeGatesTheLink()
        {
            using Envy envy = new Envy();
            // This inner host runs with the refusing licence key.
            using (Host host = new Host())
            {
                // Apply returns the errors keyed by item id. LICENSE_KEY gets the refusal text
                // because the key is never accepted.
                Assert.Equal("License expired or missing", host.Apply("127.0.0.1", envy.Device.Port, "SOME-KEY")["LICENSE_KEY"]);
                // Even unlicensed, the link runs and the driver's own power state reaches On.
                Assert.True(Wait.Until(() => host.Envy.power.state == SOLNOTECDevicePowerState.On));
                // A changed key is refused again, so the error returns on every Apply.
                Assert.Contains("LICENSE_KEY", host.Apply("127.0.0.1", envy.Device.Port, "OTHER-KEY").Keys);
                Assert.False(host.Driver.isLicensed);
                // The host-facing powerState stays Off while unlicensed, although the driver's own
                // state reached On above.
                Assert.Equal("Off", host.Property("powerState"));
            }

            // The driver is held in a variable so the test can switch its licence with
            // setLicensed.
            LicensedExtension driver = new LicensedExtension();
            using Host licensed = new Host(driver);
            licensed.Apply("127.0.0.1", envy.Device.Port);
            Assert.True(Wait.Until(() => (string)licensed.Property("powerState") == "On"));
            // Revoking the licence sets Licensed false at once. The red press must then not reach
            // the Envy within 500 ms.
            driver.setLicensed(false);
            Assert.Equal(false, licensed.Property("Licensed"));
            licensed.Driver.ExecuteAction("red", "");
            Assert.False(envy.Logged("KeyPress 640", 500));
            // Granting it again lets the same press through.
            driver.setLicensed(true);
            Assert.Equal(true, licensed.Property("Licensed"));
            licensed.Driver.ExecuteAction("red", "");
            Assert.True(envy.Logged("KeyPress 640"));
        }

        [Fact]
        public void Debugging_FollowsTheFlagFilesAndTheHostsDebugFlag_AndConsoleOutputFollowsIt()
        {
            // One flag file is named after the driver and the other is the global driver flag.
            // Either turns isTesting on while it exists. The directory is created first so
            // WriteAllText has a folder to write to.
            string flag = Path.Combine(SOLNOTECLicenseFiles.cGlobalDebugDir, "SOLNOTEC.SDK.MadVR.Envy");
            string global = Path.Combine(SOLNOTECLicenseFiles.cGlobalDebugDir, SOLNOTECLicenseFiles.cGlobalDriver);
            Directory.CreateDirectory(SOLNOTECLicenseFiles.cGlobalDebugDir);
            // Console.Out is saved and restored in finally so later tests do not keep writing into
            // this StringWriter.
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            try
            {
                using Host host = new Host();
                Assert.False(host.Driver.isTesting);
                // The redirect is set before the flag so the debug output that follows is
                // captured.
                Console.SetOut(output);
                File.WriteAllText(flag, "");
                // The flag file is noticed some time after it is written, hence the wait; its
                // deletion is noticed the same way.
                Assert.True(Wait.Until(() => host.Driver.isTesting));
                // Even an Apply with an empty address writes linkConfigure, prefixed with the
                // driver name, while debugging.
                host.Apply("", 1);
                Assert.Contains("SOLNOTEC.SDK.MadVR.Envy: linkConfigure", output.ToString());
                File.Delete(flag);
                Assert.True(Wait.Until(() => !host.Driver.isTesting));
                File.WriteAllText(global, "");
                Assert.True(Wait.Until(() => host.Driver.isTesting));
                File.Delete(global);

                // Setting the host logger's DebugEnabled before construction makes isTesting true
                // at once, with no flag file.
                DriverImplementationResources resources = new DriverImplementationResources();
                resources.InitLogger.DebugEnabled = true;
                using Extension debugged = new Extension(new DriverControllerCreationArgs(), resources);
                Assert.True(debugged.isTesting);
            }
            finally
            {
                Console.SetOut(console);
                // File.Delete does nothing when the file does not exist, so these calls also work
                // after the deletes inside try.
                File.Delete(flag);
                File.Delete(global);
            }
        }

        [Fact]
        public void Unload_DisposeClosesTheLinkForGood()
        {
            using Envy envy = new Envy();
            // No using here: the test disposes the host itself and then checks the link
            // afterwards.
            Host host = new Host();
            host.Apply("127.0.0.1", envy.Device.Port);
            Assert.True(Wait.Until(() => host.Envy.madvr.isConnected));

            host.Dispose();
            // Disposing closes the connection exactly once.
            Assert.True(Wait.Until(() => envy.Starting("connection closed ") == 1));
            Assert.False(host.Envy.madvr.isConnected);
            // After dispose, Link refuses to start. No new connection may appear within 4 s, which
            // gives any pending reconnect time to show.
            Assert.False(host.Envy.madvr.Link("127.0.0.1", envy.Device.Port));
            Assert.False(Wait.Until(() => envy.Starting("connection open ") > 1, 4000));
        }
    }
}
