/*
 * The configuration node of an extension: the steps and items it declares to the host, the values
 * the host applied to them, and the values the driver keeps through the host (saved items). A
 * numeric item refuses a value that is not a number. isRestored turns true once the host has
 * applied its values, saved ones included.
 */
using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Extension
{
    public class CPLLCSDKExtensionNode
    {
        public Action<string> onConsole;

        private readonly object mLock = new object();
        private readonly Dictionary<string, DriverEntityValue?> mValues = new Dictionary<string, DriverEntityValue?>();
        private string mStep = string.Empty;

        public CPLLCSDKExtensionNode()
        {
            Args = new DataDrivenConfigurationControllerArgs();
        }

        public DataDrivenConfigurationControllerArgs Args { get; }
        public DelegateDataDrivenConfigurationController ConfigurationController { get; set; }
        public bool isRestored { get; set; }

        /// <summary>
        /// Items declared after this belong to the step.
        /// </summary>
        public void addStep(string name)
        {
            onConsole?.Invoke("CPLLCSDKExtensionNode.addStep " + name);
            Args.Definition.Steps.Add(name);
            mStep = name;
        }

        public void addPrompt(string id, string label, DriverEntityValue defaultValue)
        {
            addItem(id, label, defaultValue, false);
        }

        public void addSaved(string key, string defaultValue)
        {
            addItem(key, key, new DriverEntityValue(defaultValue), true);
        }

        /// <summary>
        /// The device's polling interval in seconds, asked for when prompt is set.
        /// </summary>
        public void addPolling(SOLNOTECBaseDevice device, bool prompt)
        {
            addItem("POLLING", device.Name + " polling (s)", new DriverEntityValue(60L), !prompt);
        }

        public string getString(string key)
        {
            return get(key)?.ToString();
        }

        /// <summary>
        /// 0 when the item has no numeric value.
        /// </summary>
        public long getLong(string key)
        {
            return long.TryParse(getString(key), out long value) ? value : 0;
        }

        public string getSaved(string key, string defaultValue)
        {
            return getString(key) ?? defaultValue;
        }

        /// <summary>
        /// Keeps the value here and asks the host to keep it for the next apply.
        /// </summary>
        public void storeSaved(string key, string value, DelegateDataDrivenConfigurationController controller)
        {
            onConsole?.Invoke("CPLLCSDKExtensionNode.storeSaved " + key);
            lock (mLock) mValues[key] = new DriverEntityValue(value);
            controller?.KeepValue(key, new DriverEntityValue(value));
        }

        /// <summary>
        /// Stores a value the host applied and tells whether it differs from the one held; returns
        /// the error text for a value the item refuses, or null.
        /// </summary>
        internal string apply(string key, DriverEntityValue? value, out bool changed)
        {
            changed = false;
            ConfigurationItem item = Args.Definition.Items.Find(i => i.Id == key);
            if ((item?.DefaultValue.Value is long) && !long.TryParse(value?.ToString(), out long _))
                return key + " must be a number";

            lock (mLock)
            {
                changed = get(key)?.ToString() != value?.ToString();
                mValues[key] = value;
            }
            return null;
        }

        private DriverEntityValue? get(string key)
        {
            lock (mLock)
                if (mValues.TryGetValue(key, out DriverEntityValue? value) && value.HasValue)
                    return value;
            return Args.Definition.Items.Find(i => i.Id == key)?.DefaultValue;
        }

        private void addItem(string id, string label, DriverEntityValue defaultValue, bool hidden)
        {
            onConsole?.Invoke("CPLLCSDKExtensionNode.addItem " + id);
            Args.Definition.Items.RemoveAll(i => i.Id == id);
            Args.Definition.Items.Add(new ConfigurationItem { Id = id, Label = label, StepId = mStep, DefaultValue = defaultValue, Hidden = hidden });
        }
    }
}
