/*
 * The bridge between a driver and the host: the entity the host sees, the configuration node and
 * the controller through which the host applies values, the property table, the licence and
 * testing state, and polling that calls onUpdate. ApplyConfigurationItems writes the host's values
 * into the node, marks in Attributes which of them changed and records refused values in eDict,
 * which handleApplyConfigurationItemsReturn hands back to the host. An unlicensed driver reports
 * the expiry as an error on LICENSE_KEY, where the host shows configuration errors.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.SimplSharp;
using SOLNOTEC.BaseClass;
using SOLNOTEC.BaseClass.EntityModel;
using SOLNOTEC.Support;

namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// A value the host applied, and whether it differs from the one held before.
    /// </summary>
    public class CPLLCSDKAttribute
    {
        public DriverEntityValue? Value { get; set; }
        public bool Changed { get; set; }
    }

    public class CPLLCSDKExtensionBase : DriverEntity, ICPLLCOwner, IDisposable
    {
        public Action<string> onConsole;

        protected string _module;
        protected string _licenseKey = string.Empty;

        /// <summary>
        /// Item id to error text for the current apply pass.
        /// </summary>
        protected readonly Dictionary<string, string> eDict = new Dictionary<string, string>();

        private readonly object mPollingLock = new object();
        private SOLNOTECPolling mPolling;

        public CPLLCSDKExtensionBase(DriverControllerCreationArgs args, DriverImplementationResources resources, string id)
        {
            Args = args;
            Resources = resources;
            _module = id;
            Settings = new CPLLCSDKDeviceSettings();
            Properties = new Dictionary<string, ICPLLCProperty>();
            Attributes = new Dictionary<string, CPLLCSDKAttribute>();
            nd = new CPLLCSDKExtensionNode();
            SetPropertyValue(uiName, new SOLNOTECWebConfigurable());
        }

        public DriverControllerCreationArgs Args { get; }
        public DriverImplementationResources Resources { get; }
        public SOLNOTECBaseDevice Device { get; protected set; }
        public DriverEntity Entity { get; protected set; }
        public CPLLCSDKExtensionBase Base { get; protected set; }
        public CPLLCSDKDeviceSettings Settings { get; protected set; }
        public bool isTesting { get; protected set; }
        public bool isLicensed { get; protected set; }
        public bool isEnabled { get; protected set; }
        public CPLLCSDKExtensionNode nd { get; private set; }
        public IDictionary<string, ICPLLCProperty> Properties { get; }
        public IDictionary<string, CPLLCSDKAttribute> Attributes { get; }
        public DelegateDataDrivenConfigurationController ConfigurationController { get; protected set; }

        public void toConsole(string message)
        {
            CrestronConsole.PrintLine(message);
        }

        public virtual void onException(string area, Exception ex)
        {
            CrestronConsole.PrintLine(_module + ": " + area + ": " + ex.GetType().Name + ": " + ex.Message);
        }

        public virtual void licenseStateChanged(bool state)
        {
        }

        public virtual void Dispose()
        {
            onConsole?.Invoke(_module + ": CPLLCSDKExtensionBase dispose");
            stopPolling();
        }

        /// <summary>
        /// Ends a configuration pass; reset forgets which values the pass applied.
        /// </summary>
        public virtual void onEnd(bool reset)
        {
            onConsole?.Invoke(_module + ": CPLLCSDKExtensionBase onEnd(" + reset + ")");
            if (reset)
                Attributes.Clear();
        }

        public void onEnd()
        {
            onEnd(false);
        }

        public virtual void onUpdate()
        {
        }

        protected virtual ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            onConsole?.Invoke(_module + ": CPLLCSDKExtensionBase ApplyConfigurationItems(" + action + ", " + stepId + ")");
            eDict.Clear();
            Attributes.Clear();
            if (action != DataDrivenConfigurationController.ApplyConfigurationAction.ActionApplyingConfigurationItemValues)
                return handleApplyConfigurationItemsReturn();

            foreach (KeyValuePair<string, DriverEntityValue?> pair in values ?? new Dictionary<string, DriverEntityValue?>())
            {
                string error = nd.apply(pair.Key, pair.Value, out bool changed);
                if (error != null)
                    eDict[pair.Key] = error;
                else
                    Attributes[pair.Key] = new CPLLCSDKAttribute { Value = pair.Value, Changed = changed };
            }
            nd.isRestored = true;
            return handleApplyConfigurationItemsReturn();
        }

        public ConfigurationItemErrors handleApplyConfigurationItemsReturn()
        {
            ConfigurationItemErrors errors = new ConfigurationItemErrors();
            foreach (KeyValuePair<string, string> pair in eDict)
                errors[pair.Key] = pair.Value;
            return errors;
        }

        /// <summary>
        /// Starts a configuration definition: fresh drops the node's items, defaultStep opens the
        /// step that the following items belong to.
        /// </summary>
        public void beginExtension(bool defaultStep, bool fresh)
        {
            onConsole?.Invoke(_module + ": beginExtension(" + defaultStep + ", " + fresh + ")");
            if (fresh)
                nd = new CPLLCSDKExtensionNode { onConsole = isTesting ? toConsole : null };
            if (defaultStep)
                nd.addStep("Configuration");
        }

        /// <summary>
        /// Ends the definition and gives the host a controller that applies values through func.
        /// </summary>
        public void endExtension(DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc func)
        {
            onConsole?.Invoke(_module + ": endExtension");
            CPLLCIO.fillIn(nd.Args.Definition.Items);
            ConfigurationController = new DelegateDataDrivenConfigurationController(nd.Args, func, null, null);
            nd.ConfigurationController = ConfigurationController;
        }

        public void standardPromptsExtension()
        {
            if (Settings.isTcp)
            {
                nd.addPrompt("IP_ADDRESS", "IP address", new DriverEntityValue(Settings.defHost ?? string.Empty));
                nd.addPrompt("TCP_PORT", "TCP port", new DriverEntityValue((long)Settings.defPort));
            }
            if (Settings.promptPolling)
                nd.addPolling(Device, true);
            if (!string.IsNullOrEmpty(Settings.licenseKey))
                nd.addPrompt("LICENSE_KEY", "License key", new DriverEntityValue(string.Empty));
        }

        /// <summary>
        /// Takes the properties' web UI off the entity, for settings without a UI.
        /// </summary>
        public void removePropertiesUI()
        {
            RemoveProperty(uiName);
        }

        public void onIsLicensed()
        {
            CrestronConsole.PrintLine(_module + ": licensed");
            eDict.Remove("LICENSE_KEY");
        }

        public void onLicenseExpired()
        {
            CrestronConsole.PrintLine(_module + ": no valid license");
            eDict["LICENSE_KEY"] = "License expired or missing";
        }

        public void startPolling()
        {
            lock (mPollingLock)
            {
                if (mPolling != null)
                    return;
                mPolling = new SOLNOTECPolling { scope = this, onException = onException, onTimedout = onUpdate };
                long seconds = nd.getLong("POLLING");
                mPolling.Start(seconds > 0 ? (int)seconds : 60);
            }
        }

        public void stopPolling()
        {
            SOLNOTECPolling polling;
            lock (mPollingLock)
            {
                polling = mPolling;
                mPolling = null;
            }
            polling?.Dispose();
        }

        private static string uiName => typeof(SOLNOTECWebConfigurable).GetCustomAttribute<SOLNOTECApiAttribute>().name;
    }
}
