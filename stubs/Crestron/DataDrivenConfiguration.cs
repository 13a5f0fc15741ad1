/*
 * Stand-in for Crestron's data-driven configuration (Crestron's SDK cannot be had here). A driver
 * declares steps and items in DataDrivenConfigurationControllerArgs and hands the host a
 * DelegateDataDrivenConfigurationController. The host applies a set of values with
 * ApplyConfiguration: for each step the driver's function gets a begin pass and then a values pass
 * with that step's values, and the errors it returns are gathered. The driver asks the host to keep
 * a value with KeepValue; kept values are handed back with the next ApplyConfiguration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel.Data;

namespace Crestron.DeviceDrivers.SDK.EntityModel
{
    /// <summary>
    /// Item id to error text.
    /// </summary>
    public class ConfigurationItemErrors : Dictionary<string, string>
    {
    }

    public class ConfigurationItem
    {
        public string Id { get; set; }
        public string Label { get; set; }
        public string StepId { get; set; }
        public DriverEntityValue DefaultValue { get; set; }
        /// <summary>
        /// A value the driver keeps through the host rather than one the user is asked for.
        /// </summary>
        public bool Hidden { get; set; }
    }

    public class ConfigurationDefinition
    {
        public List<string> Steps { get; } = new List<string>();
        public List<ConfigurationItem> Items { get; } = new List<ConfigurationItem>();
    }

    public class DataDrivenConfigurationControllerArgs
    {
        public ConfigurationDefinition Definition { get; } = new ConfigurationDefinition();
    }

    public abstract class DataDrivenConfigurationController
    {
        public enum ApplyConfigurationAction
        {
            ActionBeginApplyingConfiguration,
            ActionApplyingConfigurationItemValues
        }
    }

    public class DelegateDataDrivenConfigurationController : DataDrivenConfigurationController
    {
        public delegate ConfigurationItemErrors ApplyConfigurationItemValuesFunc(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values);

        /// <summary>
        /// Raised with the id and value each time the driver asks the host to keep a value.
        /// </summary>
        public event Action<string, DriverEntityValue> ValueKept;

        private readonly ApplyConfigurationItemValuesFunc mFunc;
        private readonly object mLock = new object();
        private readonly Dictionary<string, DriverEntityValue> mKept = new Dictionary<string, DriverEntityValue>();

        /// <summary>
        /// The last two arguments are host-side hooks this stand-in does not use; drivers pass null.
        /// </summary>
        public DelegateDataDrivenConfigurationController(DataDrivenConfigurationControllerArgs args, ApplyConfigurationItemValuesFunc func, object validate, object state)
        {
            Args = args;
            mFunc = func;
        }

        public DataDrivenConfigurationControllerArgs Args { get; }

        public ConfigurationItemErrors ApplyConfiguration(IDictionary<string, DriverEntityValue?> values)
        {
            Dictionary<string, DriverEntityValue?> all = new Dictionary<string, DriverEntityValue?>();
            lock (mLock)
                foreach (KeyValuePair<string, DriverEntityValue> pair in mKept)
                    all[pair.Key] = pair.Value;
            foreach (KeyValuePair<string, DriverEntityValue?> pair in values ?? new Dictionary<string, DriverEntityValue?>())
                all[pair.Key] = pair.Value;

            ConfigurationItemErrors errors = new ConfigurationItemErrors();
            List<string> steps = Args.Definition.Steps.Count > 0 ? Args.Definition.Steps.ToList() : new List<string> { string.Empty };
            foreach (string step in steps)
            {
                Dictionary<string, DriverEntityValue?> stepValues = all
                    .Where(pair => Args.Definition.Items.Any(item => item.Id == pair.Key && (item.StepId ?? string.Empty) == step))
                    .ToDictionary(pair => pair.Key, pair => pair.Value);
                gather(errors, mFunc(ApplyConfigurationAction.ActionBeginApplyingConfiguration, step, new Dictionary<string, DriverEntityValue?>()));
                gather(errors, mFunc(ApplyConfigurationAction.ActionApplyingConfigurationItemValues, step, stepValues));
            }
            return errors;
        }

        public void KeepValue(string id, DriverEntityValue value)
        {
            lock (mLock) mKept[id] = value;
            ValueKept?.Invoke(id, value);
        }

        private static void gather(ConfigurationItemErrors errors, ConfigurationItemErrors more)
        {
            foreach (KeyValuePair<string, string> pair in more ?? new ConfigurationItemErrors())
                errors[pair.Key] = pair.Value;
        }
    }
}
