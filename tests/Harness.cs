/*
 * Test harness: the device stand-in on a free loopback port, the Extension driven as the host
 * drives it (applying values, keeping what the driver asks to keep), and waits with a timeout.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using EnvyStandIn;
using SOLNOTEC.Devices;
using SOLNOTEC.SDK.MadVR.Envy;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public static class Wait
    {
        public static bool Until(Func<bool> condition, int milliseconds = 10000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < milliseconds)
            {
                if (condition()) return true;
                Thread.Sleep(20);
            }
            return condition();
        }
    }

    /// <summary>
    /// The Envy stand-in with its log lines collected.
    /// </summary>
    public sealed class Envy : IDisposable
    {
        public const string Mac = "00:1A:2B:3C:4D:5E";
        public readonly EnvyDevice Device;
        private readonly List<string> mLog = new List<string>();

        public Envy()
        {
            Device = new EnvyDevice(0, "profiles.txt", Mac);
            Device.Log += line => { lock (mLog) mLog.Add(line); };
            Device.Start();
        }

        public int Count(string line)
        {
            lock (mLog) return mLog.Count(l => l == line);
        }

        public bool Logged(string line, int milliseconds = 10000) => Wait.Until(() => Count(line) > 0, milliseconds);

        public int Starting(string prefix)
        {
            lock (mLog) return mLog.Count(l => l.StartsWith(prefix));
        }

        public void Dispose() => Device.Dispose();
    }

    /// <summary>
    /// What the host does for a driver: applies values through the driver's controller, together
    /// with the values the driver asked it to keep, and runs actions.
    /// </summary>
    public sealed class Host : IDisposable
    {
        public readonly Extension Driver;
        public readonly Dictionary<string, string> Kept;

        public Host(Extension driver = null, Dictionary<string, string> kept = null)
        {
            Driver = driver ?? new Extension(new DriverControllerCreationArgs(), new DriverImplementationResources());
            Kept = kept ?? new Dictionary<string, string>();
            Driver.ConfigurationController.ValueKept += (id, value) => { lock (Kept) Kept[id] = value.ToString(); };
        }

        public MadVREnvy Envy => (MadVREnvy)Driver.Device;

        public object Property(string name) => Driver.PropertyValues.TryGetValue(name, out object value) ? value : null;

        public ConfigurationItemErrors Apply(string host, int port, string key = "")
        {
            Dictionary<string, DriverEntityValue?> values;
            lock (Kept) values = Kept.ToDictionary(p => p.Key, p => (DriverEntityValue?)new DriverEntityValue(p.Value));
            values["IP_ADDRESS"] = new DriverEntityValue(host);
            values["TCP_PORT"] = new DriverEntityValue((long)port);
            values["LICENSE_KEY"] = new DriverEntityValue(key);
            return Driver.ConfigurationController.ApplyConfiguration(values);
        }

        public void Dispose() => Driver.Dispose();
    }

    /// <summary>
    /// Starts behind the licence check: the test's own subclass holds a licence the stand-in
    /// service never grants.
    /// </summary>
    public class LicensedExtension : Extension
    {
        public LicensedExtension() : base(new DriverControllerCreationArgs(), new DriverImplementationResources())
        {
            setLicensed(true);
        }

        /// <summary>
        /// What a licence change does: the state first, then licenseStateChanged.
        /// </summary>
        public void setLicensed(bool state)
        {
            isLicensed = state;
            licenseStateChanged(state);
        }
    }
}
