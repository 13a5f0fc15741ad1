/*
 * Stand-in for Crestron's entity data types (Crestron's SDK cannot be had here): a value the host
 * and the driver exchange (a string, a number or a bool) and one choice of a choice list.
 */
namespace Crestron.DeviceDrivers.EntityModel.Data
{
    public struct DriverEntityValue
    {
        public object Value { get; }

        public DriverEntityValue(string value) { Value = value; }

        public DriverEntityValue(long value) { Value = value; }

        public DriverEntityValue(bool value) { Value = value; }

        public override string ToString() => Value?.ToString() ?? string.Empty;
    }

    public class DriverEntityAvailableValue
    {
        public string Value { get; }
        public string Label { get; }

        public DriverEntityAvailableValue(string value, string label)
        {
            Value = value;
            Label = label;
        }

        public override string ToString() => Value + "=" + Label;
    }
}
