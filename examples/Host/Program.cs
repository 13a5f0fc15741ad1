/*
 * Host example: does the host's part for the Envy extension and nothing more. It constructs the
 * extension with the stand-in SDK's arguments, applies IP_ADDRESS, TCP_PORT and LICENSE_KEY
 * together with the values the driver asked it to keep (kept in a file between runs), prints the
 * driver's actions and property changes, and reads typed lines:
 *   <action> [argument]   run an action, e.g. "up", "powerOff", "Profile 1 2"
 *   actions | props       list the actions or the property values
 *   set <ID> <value>      apply one configuration value
 *   quit                  dispose the driver and end
 * Usage: Host [host] [port] [licence key] [--debug]
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.SDK.MadVR.Envy;

public static class Program
{
    private const string cKeptFile = "envy-host-kept.json";

    public static void Main(string[] args)
    {
        List<string> words = args.Where(a => a != "--debug").ToList();
        DriverImplementationResources resources = new DriverImplementationResources();
        resources.InitLogger.DebugEnabled = args.Contains("--debug");

        Extension driver = new Extension(new DriverControllerCreationArgs(), resources);
        driver.PropertyChanged += (name, value) => Console.WriteLine("property " + name + " = " + show(value));
        driver.DefinitionChanged += () => Console.WriteLine("actions: " + string.Join(", ", driver.Actions.Select(a => a.Name).OrderBy(n => n)));

        Dictionary<string, string> kept = File.Exists(cKeptFile) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(cKeptFile)) : new Dictionary<string, string>();
        DelegateDataDrivenConfigurationController controller = driver.ConfigurationController;
        controller.ValueKept += (id, value) =>
        {
            lock (kept)
            {
                kept[id] = value.ToString();
                File.WriteAllText(cKeptFile, JsonSerializer.Serialize(kept));
            }
        };

        Dictionary<string, DriverEntityValue?> values = kept.ToDictionary(p => p.Key, p => (DriverEntityValue?)new DriverEntityValue(p.Value));
        values["IP_ADDRESS"] = new DriverEntityValue(words.ElementAtOrDefault(0) ?? "127.0.0.1");
        values["TCP_PORT"] = new DriverEntityValue(long.Parse(words.ElementAtOrDefault(1) ?? "44077"));
        values["LICENSE_KEY"] = new DriverEntityValue(words.ElementAtOrDefault(2) ?? string.Empty);
        apply(controller, values);

        string line;
        while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
        {
            string[] parts = line.Trim().Split(new[] { ' ' }, 2);
            string rest = parts.Length > 1 ? parts[1] : string.Empty;
            if (parts[0] == "actions")
                foreach (DriverEntityAction a in driver.Actions.OrderBy(a => a.Name))
                    Console.WriteLine("  " + a.Name + (a.ChoicesPropertyName != null ? " (choices: " + show(driver.PropertyValues.GetValueOrDefault(a.ChoicesPropertyName)) + ")" : string.Empty));
            else if (parts[0] == "props")
                foreach (KeyValuePair<string, object> p in driver.PropertyValues.OrderBy(p => p.Key))
                    Console.WriteLine("  " + p.Key + " = " + show(p.Value));
            else if (parts[0] == "set" && rest.Contains(' '))
                apply(controller, new Dictionary<string, DriverEntityValue?> { { rest.Split(' ')[0], new DriverEntityValue(rest.Substring(rest.IndexOf(' ') + 1)) } });
            else if (parts[0].Length > 0 && !driver.ExecuteAction(parts[0], rest))
                Console.WriteLine("no action " + parts[0]);
        }

        driver.Dispose();
    }

    private static void apply(DelegateDataDrivenConfigurationController controller, IDictionary<string, DriverEntityValue?> values)
    {
        ConfigurationItemErrors errors = controller.ApplyConfiguration(values);
        foreach (KeyValuePair<string, string> error in errors)
            Console.WriteLine("configuration error " + error.Key + ": " + error.Value);
    }

    private static string show(object value)
    {
        if (value is string || !(value is IEnumerable list))
            return value?.ToString() ?? "(none)";
        return string.Join("; ", list.Cast<object>());
    }
}
