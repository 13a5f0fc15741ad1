/*
 * Shared names and helpers of the extension framework: the status property names, the
 * already-configured soft error, choice values, whether the process runs under a debugger,
 * filling in what items leave out, and the recorders of well-known configuration errors.
 */
using System.Collections.Generic;
using System.Diagnostics;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace SOLNOTEC.SDK.Extension
{
    public static class CPLLCIO
    {
        public const string RD_LICENSED = "Licensed";
        public const string RD_ENABLED = "Enabled";
        public const string SOFT_ERROR_ALREADY_CONFIGURED = "Already configured";

        public static DriverEntityAvailableValue CreateAvailableValue(string key, string label)
        {
            return new DriverEntityAvailableValue(key, label);
        }

        public static bool isTesting()
        {
            return Debugger.IsAttached;
        }

        /// <summary>
        /// An item without a label is labelled with its id.
        /// </summary>
        public static void fillIn(List<ConfigurationItem> items)
        {
            foreach (ConfigurationItem item in items)
                if (string.IsNullOrEmpty(item.Label))
                    item.Label = item.Id;
        }

        public static void invalidIPAddress(IDictionary<string, string> eDict, CPLLCSDKExtensionNode nd)
        {
            invalid(eDict, nd, "Invalid IP address", "IP_ADDRESS");
        }

        public static void invalidUsernamePassword(IDictionary<string, string> eDict, CPLLCSDKExtensionNode nd)
        {
            invalid(eDict, nd, "Invalid username or password", "USERNAME", "PASSWORD");
        }

        public static void invalidToken(IDictionary<string, string> eDict, CPLLCSDKExtensionNode nd)
        {
            invalid(eDict, nd, "Invalid token", "TOKEN");
        }

        public static void invalidURL(IDictionary<string, string> eDict, CPLLCSDKExtensionNode nd)
        {
            invalid(eDict, nd, "Invalid URL", "URL");
        }

        private static void invalid(IDictionary<string, string> eDict, CPLLCSDKExtensionNode nd, string error, params string[] ids)
        {
            nd?.onConsole?.Invoke("CPLLCIO: " + error);
            foreach (string id in ids)
                eDict[id] = error;
        }
    }
}
