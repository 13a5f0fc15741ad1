/*
 * What a device model, its capabilities, its properties and a button list use of the extension
 * or child that owns them: settings, testing and licence state, the property table, the entity
 * the host sees, polling and the configuration node.
 */
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass.EntityModel;

namespace SOLNOTEC.SDK.Extension
{
    public interface ICPLLCOwner
    {
        CPLLCSDKDeviceSettings Settings { get; }
        bool isTesting { get; }
        bool isLicensed { get; }
        IDictionary<string, ICPLLCProperty> Properties { get; }
        DriverEntity Entity { get; }
        CPLLCSDKExtensionNode nd { get; }

        void startPolling();
        void stopPolling();
        void beginExtension(bool defaultStep, bool fresh);
        void endExtension(DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc func);
    }

    /// <summary>
    /// The public lifecycle of a device model.
    /// </summary>
    public interface ICPLLCDeviceModel
    {
        void Link();
        void Update();
        void Offline();
        void licenseStateChanged(bool state);
        void licenseStateChanged(bool state, bool parentOnline);
        void Withdraw();
        void Dispose();
    }
}
