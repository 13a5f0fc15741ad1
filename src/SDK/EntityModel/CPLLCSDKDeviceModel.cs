/*
 * Drives one device's presence in the control system, using the owner passed to it: the owner's
 * property dictionary, entity and polling. Link creates the licence and enabled status properties
 * and fills in any missing device information. It then links the capabilities, announces the new
 * definition, runs a first Update and starts polling. Update and the licence-change methods write
 * the device's availability into the licensed property and either refresh the capabilities or take
 * them offline. Selectable actions are kept as an action paired with a "<name>_Choices" property
 * holding its allowed values. Errors in each public step go to onException rather than
 * propagating.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.BaseClass.EntityModel;
using SOLNOTEC.SDK.Extension;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using System;
using System.Collections.Generic;

namespace SOLNOTEC.SDK.EntityModel
{
    public class CPLLCSDKDeviceModel : ICPLLCDeviceModel
    {
        private Action<string> _onConsole;
        /// <summary>
        /// The getter returns the delegate only when the owner is in testing mode. If there is no
        /// owner, it counts as testing.
        /// </summary>
        public Action<string> onConsole
        {
            get
            {
                // Example: isTesting false returns null, so every onConsole?.Invoke in this class
                // does nothing.
                return ((owner()?.isTesting ?? true) && _onConsole!=null) ? _onConsole : null;
            }
            set
            {
                _onConsole = value;
            }
        }
        public Action<string, Exception> onException;


        private CPLLCSDKCapabilities _Capabilities;
        public CPLLCSDKCapabilities Capabilities { get { return _Capabilities; } }
        private void setCapabilities(CPLLCSDKCapabilities b) { _Capabilities = b; }


        private SOLNOTECBaseDevice _device;
        internal SOLNOTECBaseDevice device() { return _device; }
        internal void device(SOLNOTECBaseDevice b) { _device = b; }

        private ICPLLCOwner _owner;
        internal ICPLLCOwner owner() { return _owner; }
        internal void owner(ICPLLCOwner b) { _owner = b; }
        private CPLLCSDKDeviceSettings _settings;
        internal CPLLCSDKDeviceSettings settings() { return _settings; }
        internal void settings(CPLLCSDKDeviceSettings b) { _settings = b; }

        public CPLLCSDKDeviceModel(ICPLLCOwner owner, SOLNOTECBaseDevice device)
        {
            this.owner(owner);
            this.settings(owner.Settings);
            this.device(device);
            this.settings().hasUi = false;

            // The capabilities share the same owner and device, and are linked, updated, taken
            // offline and disposed only through this model.
            this.setCapabilities(new CPLLCSDKCapabilities(owner, device));
        }
        #region Linking
        public void Link()
        {
            onConsole?.Invoke("[" + this.device().Name + "] Calling Link...");
            try
            {
                // The raw field is passed here, not the testing-gated getter, so the capabilities
                // receive the delegate even when the owner is not testing.
                this.Capabilities.onConsole = this._onConsole;
                this.Capabilities.onException = onException;

                // License Status
                if (!owner().Properties.ContainsKey(CPLLCIO.RD_LICENSED))
                    owner().Properties[CPLLCIO.RD_LICENSED] = new SOLNOTECProperty<bool>(owner(), CPLLCIO.RD_LICENSED);
                // Enabled
                if (!owner().Properties.ContainsKey(CPLLCIO.RD_ENABLED))
                    owner().Properties[CPLLCIO.RD_ENABLED] = new SOLNOTECProperty<bool>(owner(), CPLLCIO.RD_ENABLED) { Value = true };

                establishDeviceInformation();

                this.Capabilities.Link();

                // To ensure the control room can see all the properties and capabilities.
                owner().Entity.RaiseDefinitionChangedEvent();

                // If any earlier step throws, the catch below skips Update and startPolling.
                Update();

                owner().startPolling();
            }
            catch (Exception ex)
            {
                onException?.Invoke("[" + this.device().Name + "] Calling Link...", ex);
            }
        }
        #endregion
        #region Initialization
        public void setOutput(Action<string> console, Action<string, Exception> exception)
        {
            onConsole = console;
            onException = exception;
            onConsole?.Invoke("[" + this.device().Name + "] Calling setOutput...");

        }
        /// <summary>
        /// Called when the license state changes.
        /// </summary>
        /// <param name="state"></param>
        public void licenseStateChanged(bool state)
        {
            onConsole?.Invoke(string.Format("{0} [{1}] Calling licenseStateChanged({2})...", nameof(CPLLCSDKDeviceModel), this.device().Name, state));
            licenseStateChanged(state, true);
        }
        /// <summary>
        /// Called when the license state changes.
        /// </summary>
        /// <param name="state"></param>
        public void licenseStateChanged(bool state, bool parentOnline)
        {
            onConsole?.Invoke(string.Format("{0} [{1}] Calling licenseStateChanged({2},{3})...", nameof(CPLLCSDKDeviceModel), this.device().Name, state, parentOnline));

            try
            {
                // Availability requires all three conditions. Example: licensed true and parent
                // online, but the device is unavailable, gives false.
                setAvailable( state && parentOnline && device().isAvailable );

                Capabilities.licenseStateChanged(state, parentOnline);
            }
            catch (Exception ex)
            {
                onException?.Invoke("[" + this.device().Name + "] Calling licenseStateChanged...", ex);
            }
        }
        /// <summary>
        /// Writes availability into the RD_LICENSED property. Before Link has created it, or if it
        /// holds another type, the call silently does nothing.
        /// </summary>
        private void setAvailable(bool b)
        {
            if (!owner().Properties.TryGetValue(CPLLCIO.RD_LICENSED, out ICPLLCProperty property))
                return;

            if (!(property is SOLNOTECProperty<bool> rdLicensed))
                return;

            rdLicensed.Value = b;
        }

        public void RetrieveAttributes()
        {
            onConsole?.Invoke("[" + this.device().Name + "] Calling RetrieveAttributes...");
        }
        #region Dispose
        public void Dispose()
        {
            onConsole?.Invoke("[" + this.device().Name + "] Calling Dispose...");
            // Polling is stopped before the capabilities are torn down.
            owner().stopPolling();
            Capabilities.Dispose();
        }

        public void Withdraw()
        {
            onConsole?.Invoke("[" + this.device().Name + "] Calling Withdraw...");
            owner().stopPolling();
            Capabilities.Withdraw();
        }
        #endregion
        #endregion

        private void establishDeviceInformation()
        {
            // With no capabilities or no device information object, nothing is filled in.
            SOLNOTECDeviceInformation deviceInformation = device().Capabilities?.deviceInformation;
            onConsole?.Invoke(string.Format("{0} [{1}] Calling establishDeviceInformation...({2})", nameof(CPLLCSDKDeviceModel), device().Name, deviceInformation!=null));
            if (deviceInformation == null)
                return;

            // Only empty fields are filled, so values the device reported are never overwritten. A
            // null device value becomes an empty string.
            if (string.IsNullOrEmpty(deviceInformation.manufacturer))
                deviceInformation.manufacturer = device().Manufacturer ?? string.Empty; // The device did not provide the manufacturer.

            if (string.IsNullOrEmpty(deviceInformation.model))
                deviceInformation.model = device().Model ?? string.Empty; // The device did not provide the model.

            if (string.IsNullOrEmpty(deviceInformation.serialNumber))
                deviceInformation.serialNumber = device().SerialNumber ?? string.Empty; // The device did not provide the serial number.
        }

        public void establishAttributes(DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc func)
        {
            try
            {
                // Devices without polling get no attribute configuration, and func is never
                // called.
                if (!device().hasPolling)
                    return;

                this.onConsole?.Invoke(string.Format("{0} [{1}] Calling establishAttributes...({2}|{3}|{4})", nameof(CPLLCSDKDeviceModel), device().Name, owner().isTesting, device().Model, device().ID));
                // The beginExtension, addStep, addPolling and endExtension calls run in that
                // order, and endExtension applies the result through func.
                owner().beginExtension(false, false);
                owner().nd.addStep("Initialize");

                owner().nd.addPolling(device(), false);

                owner().endExtension(func);
            }
            catch (Exception ex)
            {
                onException?.Invoke("[" + this.device().Name + "] Calling establishAttributes...", ex);
            }
        }

        public void establishActions()
        {
            onConsole?.Invoke("[" + this.device().Name + "] Calling establishActions...");
        }

        #region Extension / Driver Methods

        public void establishEvents()
        {
            onConsole?.Invoke("[" + this.device().Name + "] Calling establishEvents...");
        }

        public void handleInitialization()
        {
            try
            {
                onConsole?.Invoke("[" + this.device().Name + "] Calling handleInitialization...");
                // Polling may also have been started by Link.
                owner().startPolling();
            }
            catch (Exception ex)
            {
                onException?.Invoke("[" + this.device().Name + "] Calling handleInitialization...", ex);
            }
        }
        #endregion
        #region choice actions
        public void establishChoiceAction(string name, string friendly, string parameter, IEnumerable<KeyValuePair<string,string>> choices, Action<string> handler)
        {
            
            onConsole?.Invoke("[" + this.device().Name + "] Calling establishChoiceAction..." + name + "|" + friendly + "|" + parameter);
            try
            {
                List<DriverEntityAvailableValue> availables = new List<DriverEntityAvailableValue>();
                HashSet<string> keys = new HashSet<string>();
                // A null choices value is treated as an empty list.
                foreach (KeyValuePair<string, string > choice in choices ?? new List<KeyValuePair<string,string>>())
                {
                    // Empty keys are skipped, and the first occurrence of a duplicate key wins.
                    // Example: ("a","A"), ("a","B"), ("","x"), ("b","") gives a shown as A and b
                    // shown as b, because an empty label falls back to the key.
                    if (string.IsNullOrEmpty(choice.Key) || !keys.Add(choice.Key))
                        continue;

                    availables.Add(CPLLCIO.CreateAvailableValue(choice.Key, string.IsNullOrEmpty(choice.Value) ? choice.Key : choice.Value));
                }

                string choicesName = resolveActionName(name);
                // Any previous action and choices property with this name are removed first, so
                // calling again replaces them instead of adding a duplicate.
                removeAction(name);
                
                // With no valid choices, the call acts as a removal and only announces the changed
                // definition.
                if (availables.Count == 0)
                {
                    owner().Entity.RaiseDefinitionChangedEvent();
                    return;
                }

                owner().Properties[choicesName] = new SOLNOTECProperty<IEnumerable<DriverEntityAvailableValue>>(owner(), choicesName)
                {
                   Value = availables
                };
                // The final argument ties the action to the choices property name, and the
                // executed handler receives the action's string argument.
                SOLNOTECAction.get<string>(
                    owner(),
                    name,
                    friendly,
                    parameter,
                    null,
                    null,
                    choicesName
                    )
                .onExecuted += (args, kvpAction) =>
                {
                    handler?.Invoke(args);
                };

                owner().Entity.RaiseDefinitionChangedEvent();
            }
            catch (Exception ex)
            {
                onException?.Invoke("[" + this.device().Name + "] Calling establishChoiceAction..." + name, ex);
            }
        }

        public void removeChoiceAction(string name)
        {
            onConsole?.Invoke("[" + this.device().Name + "] Calling removeChoiceAction..." + name);
            try
            {
                removeAction(name);

                owner().Entity.RaiseDefinitionChangedEvent();
            }
            catch (Exception ex)
            {
                onException?.Invoke("[" + this.device().Name + "] Calling removeChoiceAction..." + name, ex);
            }
        }
        private void removeAction(string name)
        {
            onConsole?.Invoke("[" + this.device().Name + "] Calling removeAction..." + name);
            // The action is removed whether or not a choices property exists.
            SOLNOTECAction.Remove(owner(), name);

            string choicesName = resolveActionName(name);

            if (!owner().Properties.TryGetValue(choicesName, out ICPLLCProperty property))
                return;

            // The property is removed and also taken out of the owner's dictionary, so a later
            // establishChoiceAction can reuse the name.
            property.Remove();
            owner().Properties.Remove(choicesName);
        }
        private string resolveActionName(string name)
        {
            onConsole?.Invoke("[" + this.device().Name + "] Calling resolveActionName..." + name);
            // Example: "Mode" becomes "Mode_Choices".
            return name + "_Choices";
        }

        #endregion
        public void Update()
        {
            onConsole?.Invoke(string.Format("{0} [{1}] Calling Update... ({2}|{3})", nameof(CPLLCSDKDeviceModel), device().Name, owner().isLicensed, device().isAvailable));

            // While unlicensed, nothing is refreshed, and availability is left as
            // licenseStateChanged set it.
            if (!owner().isLicensed)
                return;

            try
            {
                // Batching groups the property changes from this pass. Leaving the using block,
                // including the early return, ends the batch.
                using (this.owner().Entity.PropertyChangeTracker.StartBatchedUpdate(false))
                {
                    // Unlike licenseStateChanged, this write uses only the device's availability,
                    // because the licence was already checked above.
                    this.setAvailable(device().isAvailable);
                    if (!device().isAvailable)
                    {
                        Capabilities.Offline();
                        return;
                    }

                    establishDeviceInformation();
                    Capabilities.Update();
                }
            }
            catch (Exception ex)
            {
                onException?.Invoke("[" + this.device().Name + "] Calling Update...", ex);
            }
        }

        public void Offline()
        {
            onConsole?.Invoke("[" + this.device().Name + "] Calling Offline...");
            try
            {
                // Availability is cleared before the capabilities go offline, so status reads
                // false even if Capabilities.Offline throws.
                setAvailable(false);

                Capabilities.Offline();
            }
            catch (Exception ex)
            {
                onException?.Invoke("[" + this.device().Name + "] Calling Offline...", ex);
            }
        }
    }
    #region NetworkSwitch
    /// <summary>
    /// Adds nothing to the base model except limiting the device type accepted by its constructor
    /// to SOLNOTECNetworkSwitchDevice.
    /// </summary>
    public class CPLLCSDKDeviceNetworkSwitch : CPLLCSDKDeviceModel
    {

        public CPLLCSDKDeviceNetworkSwitch(ICPLLCOwner owner, SOLNOTECNetworkSwitchDevice device) :
            base(owner, device)
        {

        }
    }
    #endregion
}
