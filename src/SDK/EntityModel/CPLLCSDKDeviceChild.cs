/*
 * Wraps one child device as its own entity under a parent extension, and hands its lifecycle to a
 * CPLLCSDKDeviceModel that it creates and owns. At construction it takes the parent's arguments
 * and resources and copies the parent's debug and licence flags. Link, Update, licence changes and
 * Remove each log a line and then forward to the model. Exceptions reported by the model come back
 * through this object's onException, so a caller can catch them with onChildException.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;
using System;

namespace SOLNOTEC.SDK.EntityModel
{
    public class CPLLCSDKDeviceChild : CPLLCSDKExtensionBase
    {
        /// <summary>
        /// When set, this receives every exception routed through onException, and the base handler
        /// is not called.
        /// </summary>
        public Action<string, Exception> onChildException;

        private SOLNOTECBaseDevice _Child;
        public SOLNOTECBaseDevice Child { get { return _Child; } }
        private void setChild(SOLNOTECBaseDevice b) { _Child = b; }

        private CPLLCSDKDeviceModel _Model;
        public CPLLCSDKDeviceModel Model { get { return _Model; } }
        private void setModel(CPLLCSDKDeviceModel b) { _Model = b; }

        private CPLLCSDKExtensionBase _Parent;
        internal CPLLCSDKExtensionBase Parent() { return _Parent; }
        internal void Parent(CPLLCSDKExtensionBase b) { _Parent = b; }

        /// <summary>
        /// Settings.isExtension is set before the model is built, because the model's constructor
        /// takes this child as owner and sets hasUi false on this same Settings object.
        /// </summary>
        public CPLLCSDKDeviceChild(CPLLCSDKExtensionBase parent, SOLNOTECBaseDevice device, string id) : base(parent.Args, parent.Resources, id)
        {
            // Initialize
            Parent(parent);
            setChild(device);
            Device = device;

            // Entity
            Entity = this;
            // Entity and Base point at this child, so the model publishes its properties and
            // definition changes on this child's entity, not on the parent's.
            Base = this;

            // Debug mode is controlled by the parent device.
            isTesting = parent.isTesting;

            // License State is controlled by the parent device.
            isLicensed = parent.isLicensed;

            // Is Enabled.
            isEnabled = true;
            // This is a child, not an extension.
            this.Settings.isExtension = false;

            // Create the instance of the device model for this child.
            setModel(new CPLLCSDKDeviceModel(this, device));
        }

        public void Link()
        {
            onConsole?.Invoke("[" + this.Child.Name + "] Calling link()...");
            // These delegates must be wired before Model.Link runs, because Link reports through
            // them. Passing onException as a method group means the model's errors reach the
            // override below.
            Model.onConsole = this.toConsole;
            Model.onException = onException;
            Model.Link();
        }

        public void Update()
        {
            onConsole?.Invoke("[" + this.Child.Name + "] Calling update()...");
            Model.Update();
        }

        /// <summary>
        /// The one-argument form assumes the parent is online and passes true.
        /// </summary>
        public override void licenseStateChanged(bool state)
        {
            onConsole?.Invoke(string.Format("[{0}] Calling licenseStateChanged({1})...", this.Child.Name, state));
            licenseStateChanged(state, true);
        }
        /// <summary>
        /// Called when the license state changes.
        /// </summary>
        /// <param name="state"></param>
        public void licenseStateChanged(bool state, bool parentOnline)
        {
            onConsole?.Invoke(string.Format("[{0}] Calling licenseStateChanged({1},{2})...", this.Child.Name, state, parentOnline));
            // The flag is updated here first, because the model's Update returns early while the
            // owner is unlicensed.
            this.isLicensed = state;
            Model?.licenseStateChanged(state, parentOnline);
        }

        public override void onException(string area, Exception ex)
        {
            // With no onChildException handler, the inherited handling applies.
            if (onChildException != null)
            {
                onChildException.Invoke(area, ex);
            }
            else
            {
                base.onException(area, ex);
            }
        }

        public void Remove(bool withdraw = true)
        {
            onConsole?.Invoke(string.Format("[{0}] Calling Remove({1})...", this.Child.Name, withdraw));
            // Both paths stop the owner's polling first. Withdraw then withdraws the capabilities,
            // while Dispose disposes them.
            if (withdraw)
            {
                Model.Withdraw();
            }
            else
            {
                Model.Dispose();
            }
        }
    }
}
