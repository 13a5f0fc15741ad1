/*
 * The framework the driver rests on: link retry through polling, a child device with its own
 * entity, the device models and the interlock button list, each through its public calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.BaseClass.EntityModel;
using SOLNOTEC.BaseClass.EntityModel.AV;
using SOLNOTEC.SDK;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.EntityModel;
using SOLNOTEC.SDK.Extension;
using SOLNOTEC.SDK.Host;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Minimal extension over a network-switch device that exposes the protected retry and
    /// apply-pass calls to the tests.
    /// </summary>
    public class RetryExtension : CPLLCSDKExtension
    {
        public RetryExtension() :
            base(new DriverControllerCreationArgs(), new DriverImplementationResources(), new SOLNOTECNetworkSwitchDevice { Name = "switch" }, new CPLLCSDKDeviceSettings(), "Tests.Retry")
        {
        }

        public void again(Action link) => linkAgain(link);

        public void done() => linkDone();

        /// <summary>
        /// A begin-apply pass whose eDict then holds the given errors, as its return sees them.
        /// </summary>
        public ConfigurationItemErrors begin(Dictionary<string, string> errors)
        {
            // The begin pass runs first so the errors added after it count for that pass. The
            // return handler then builds the result from eDict.
            ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction.ActionBeginApplyingConfiguration, "Configuration", null);
            foreach (KeyValuePair<string, string> pair in errors)
                eDict[pair.Key] = pair.Value;
            return handleApplyConfigurationItemsReturn();
        }
    }

    public class CountingChild : CPLLCSDKDeviceChild
    {
        /// <summary>
        /// Counts onUpdate calls. It is incremented with Interlocked because polling may call it
        /// off the test thread while the test reads it.
        /// </summary>
        public int updates;

        /// <summary>
        /// Each CountingChild gets its own new RetryExtension as parent.
        /// </summary>
        public CountingChild(SOLNOTECBaseDevice device) : base(new RetryExtension(), device, "child")
        {
        }

        public override void onUpdate() => Interlocked.Increment(ref updates);
    }

    public class FrameworkTests
    {
        /// <summary>
        /// An available video server whose manufacturer "Maker" is checked after Link.
        /// </summary>
        private static SOLNOTECVideoServerDevice videoServer() => new SOLNOTECVideoServerDevice { Name = "player", Manufacturer = "Maker", isAvailable = true };

        /// <summary>
        /// Gives null for a missing property, so a removed property can be told from an empty one.
        /// </summary>
        private static object property(CPLLCSDKDeviceChild owner, string name) => owner.PropertyValues.TryGetValue(name, out object value) ? value : null;

        [Fact]
        public void LinkAgain_RunsTheLinkAtOnce_DropsSoftErrorsOfTheFirstBeginPass_LinkDoneCancelsIt_AndDisposeStopsItForGood()
        {
            // linkAgain runs the given link soon after it is called; runs reaches 1 within 5 s.
            RetryExtension extension = new RetryExtension();
            int runs = 0;
            extension.again(() => Interlocked.Increment(ref runs));
            Assert.True(Wait.Until(() => runs == 1, 5000));
            // The soft error on IP_ADDRESS is dropped in this first begin pass, while the real
            // error on TCP_PORT is returned.
            ConfigurationItemErrors errors = extension.begin(new Dictionary<string, string> { ["IP_ADDRESS"] = CPLLCIO.SOFT_ERROR_ALREADY_CONFIGURED, ["TCP_PORT"] = "Invalid port" });
            Assert.Equal(new[] { "TCP_PORT" }, errors.Keys);

            // linkDone ends the pending retry, after which a new linkAgain runs again, taking runs
            // to 2.
            extension.done();
            extension.again(() => Interlocked.Increment(ref runs));
            Assert.True(Wait.Until(() => runs == 2, 5000));

            // After Dispose, linkAgain never runs; runs stays 2 for 1.5 s.
            extension.Dispose();
            extension.again(() => Interlocked.Increment(ref runs));
            Assert.False(Wait.Until(() => runs > 2, 1500));
        }

        [Fact]
        public void Child_IsItsOwnEntity_ForwardsItsLifecycle_AndReportsErrorsThroughOnChildException()
        {
            RetryExtension parent = new RetryExtension();
            SOLNOTECVideoServerDevice device = videoServer();
            CPLLCSDKDeviceChild child = new CPLLCSDKDeviceChild(parent, device, "child");
            // The child has its own Settings, not the parent's, and they are not marked as an
            // extension.
            Assert.NotSame(parent.Settings, child.Settings);
            Assert.False(child.Settings.isExtension);

            // Link publishes the device's properties on the child only; the parent gets no
            // powerState.
            child.Link();
            Assert.Equal(false, property(child, "Licensed"));
            Assert.Equal("Maker", property(child, "manufacturer"));
            Assert.False(parent.PropertyValues.ContainsKey("powerState"));

            // licenseStateChanged flips Licensed. Update then reads powerState from the device's
            // capabilities.
            child.licenseStateChanged(true);
            Assert.Equal(true, property(child, "Licensed"));
            device.Capabilities.devicePower.state = SOLNOTECDevicePowerState.On;
            child.Update();
            Assert.Equal("On", property(child, "powerState"));

            // Remove clears the child's properties and its power actions.
            child.Remove();
            Assert.Null(property(child, "powerState"));
            Assert.DoesNotContain(child.Actions, a => a.Name == "powerOn");

            List<string> errors = new List<string>();
            SOLNOTECVideoServerDevice broken = videoServer();
            // A null media node makes Link fail. The failure reaches onChildException with an area
            // naming Link instead of escaping, so the test carries on.
            broken.Capabilities.mediaDevice.nodes["bad"] = null;
            CPLLCSDKDeviceChild failing = new CPLLCSDKDeviceChild(parent, broken, "failing") { onChildException = (area, ex) => errors.Add(area) };
            failing.Link();
            Assert.Contains(errors, e => e.Contains("Link"));
            failing.Remove(false);
        }

        [Fact]
        public void Model_UpdateFollowsLicenceAndAvailability_AndOfflineShowsIt()
        {
            // A linked model publishes the device's model, "S8".
            SOLNOTECNetworkSwitchDevice device = new SOLNOTECNetworkSwitchDevice { Name = "switch", Model = "S8", isAvailable = true };
            CountingChild owner = new CountingChild(device);
            CPLLCSDKDeviceNetworkSwitch model = new CPLLCSDKDeviceNetworkSwitch(owner, device);
            model.Link();
            Assert.Equal(false, property(owner, "Licensed"));
            Assert.Equal("S8", property(owner, "model"));

            // While unlicensed, Update does not republish, so the model stays S8.
            device.Model = "S16";
            device.Capabilities.deviceInformation.model = null;
            model.Update();
            Assert.Equal("S8", property(owner, "model"));

            // Both the owner and the model are told of the licence; then Update shows S16.
            owner.licenseStateChanged(true);
            model.licenseStateChanged(true);
            Assert.Equal(true, property(owner, "Licensed"));
            model.Update();
            Assert.Equal("S16", property(owner, "model"));

            // An unavailable device makes Update report Licensed false. licenseStateChanged(true,
            // false) leaves it false until an Update sees the device available again, and Offline
            // sets it false.
            device.isAvailable = false;
            model.Update();
            Assert.Equal(false, property(owner, "Licensed"));
            device.isAvailable = true;
            model.licenseStateChanged(true, false);
            Assert.Equal(false, property(owner, "Licensed"));
            model.Update();
            Assert.Equal(true, property(owner, "Licensed"));
            model.Offline();
            Assert.Equal(false, property(owner, "Licensed"));

            // Withdraw removes the published model property.
            model.Withdraw();
            Assert.Null(property(owner, "model"));
        }

        [Fact]
        public void Model_ChoiceActionsAreReplacedAndRemoved()
        {
            SOLNOTECNetworkSwitchDevice device = new SOLNOTECNetworkSwitchDevice { Name = "switch" };
            CountingChild owner = new CountingChild(device);
            CPLLCSDKDeviceNetworkSwitch model = new CPLLCSDKDeviceNetworkSwitch(owner, device);
            List<string> chosen = new List<string>();

            // The first entry for a duplicate key wins ("a" keeps "A"), an empty key is dropped,
            // and an empty text falls back to the key ("b=b"). Executing the action passes the
            // chosen key to the callback.
            model.establishChoiceAction("Mode", "Mode", "mode", new[] { kv("a", "A"), kv("a", "B"), kv("", "x"), kv("b", "") }, chosen.Add);
            Assert.Equal("a=A, b=b", string.Join(", ", (IEnumerable<DriverEntityAvailableValue>)property(owner, "Mode_Choices")));
            owner.ExecuteAction("Mode", "b");
            Assert.Equal(new[] { "b" }, chosen);

            // Establishing again replaces the choices and keeps a single Mode action.
            model.establishChoiceAction("Mode", "Mode", "mode", new[] { kv("c", "C") }, chosen.Add);
            Assert.Equal("c=C", string.Join(", ", (IEnumerable<DriverEntityAvailableValue>)property(owner, "Mode_Choices")));
            Assert.Single(owner.Actions, a => a.Name == "Mode");

            // Null choices remove both the action and its Mode_Choices property.
            model.establishChoiceAction("Mode", "Mode", "mode", null, chosen.Add);
            Assert.DoesNotContain(owner.Actions, a => a.Name == "Mode");
            Assert.False(owner.PropertyValues.ContainsKey("Mode_Choices"));

            model.establishChoiceAction("Mode", "Mode", "mode", new[] { kv("c", "C") }, chosen.Add);
            model.removeChoiceAction("Mode");
            Assert.DoesNotContain(owner.Actions, a => a.Name == "Mode");
        }

        [Fact]
        public void Model_AttributesApplyThroughTheGivenFunction_AndInitializationPollsOnUpdate()
        {
            SOLNOTECNetworkSwitchDevice device = new SOLNOTECNetworkSwitchDevice { Name = "switch" };
            CountingChild owner = new CountingChild(device);
            CPLLCSDKDeviceNetworkSwitch model = new CPLLCSDKDeviceNetworkSwitch(owner, device);
            List<string> steps = new List<string>();

            // Without polling, no controller is built and this function is never called; it adds
            // no bare "Initialize" step.
            model.establishAttributes((action, step, values) => { steps.Add(step); return null; });
            Assert.Null(owner.ConfigurationController);

            device.hasPolling = true;
            // With polling, the function is called once on establish with no values, then again
            // when POLLING is applied.
            model.establishAttributes((action, step, values) =>
            {
                steps.Add(step + ":" + string.Join(",", values.Keys));
                return null;
            });
            owner.ConfigurationController.ApplyConfiguration(new Dictionary<string, DriverEntityValue?> { { "POLLING", new DriverEntityValue(1L) } });
            Assert.Equal(new[] { "Initialize:", "Initialize:POLLING" }, steps);

            // With POLLING saved as 1, handleInitialization starts polling, which calls onUpdate
            // within 3 s. Dispose stops it.
            owner.nd.storeSaved("POLLING", "1", null);
            model.handleInitialization();
            Assert.True(Wait.Until(() => owner.updates > 0, 3000));
            model.Dispose();
        }

        [Fact]
        public void Interlock_SelectsOneModeAtATime()
        {
            CountingChild owner = new CountingChild(new SOLNOTECNetworkSwitchDevice { Name = "owner" });
            List<string> lines = new List<string>();
            // Every setMode call is written to the console, including one that changes nothing.
            owner.nd.onConsole = lines.Add;
            // Two slots give the properties mode100 and mode101, both empty at first.
            CPLLCSDKDeviceListInterlock list = new CPLLCSDKDeviceListInterlock(owner, new SOLNOTECListButtonsDevice { Name = "modes", coverType = "cover" }, "mode", 2);
            Assert.Equal(new[] { "", "" }, new[] { property(owner, "mode100"), property(owner, "mode101") });

            // New modes fill free slots in order. Choosing a known mode selects it, and an unknown
            // one with no free slot leaves the current mode as A.
            list.setMode("A");
            list.setMode("B");
            Assert.Equal("B", list.Current);
            Assert.Equal(new[] { "A", "B" }, new[] { property(owner, "mode100"), property(owner, "mode101") });
            list.setMode("A");
            Assert.Equal("A", list.Current);
            list.setMode("C");
            Assert.Equal("A", list.Current);
            Assert.Equal(new[] { "modes_newlist_mode:2", "modes_setMode:A", "modes_setMode:B", "modes_setMode:A", "modes_setMode:C" }, lines);
        }

        private static KeyValuePair<string, string> kv(string key, string value) => new KeyValuePair<string, string>(key, value);
    }
}
