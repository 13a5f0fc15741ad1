/*
 * Publishes a device's capabilities on its owner's entity, one feature each: device information,
 * power, the menu and colour buttons that have handlers, the playback features it offers and its
 * media nodes, connectors and routes. Update writes the current values, Offline shows them offline
 * and Withdraw takes everything off the entity again. Errors go to onException.
 */
using System;
using System.Collections.Generic;
using SOLNOTEC.BaseClass;
using SOLNOTEC.BaseClass.EntityModel;
using SOLNOTEC.SDK.EntityModel.Feature;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.EntityModel
{
    /// <summary>
    /// Owns the list of features built from one device's capabilities; Link replaces that list, and
    /// Update, Offline and Withdraw walk it through each.
    /// </summary>
    public class CPLLCSDKCapabilities : IDisposable
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;

        private readonly ICPLLCOwner mOwner;
        private readonly SOLNOTECBaseDevice mDevice;
        /// <summary>
        /// Guards only the mFeatures reference: each copies the list under the lock and runs the
        /// features outside it, so a Link that swaps the list does not change a pass already under
        /// way.
        /// </summary>
        private readonly object mLock = new object();
        private List<CPLLCSDKFeature> mFeatures = new List<CPLLCSDKFeature>();

        public CPLLCSDKCapabilities(ICPLLCOwner owner, SOLNOTECBaseDevice device)
        {
            mOwner = owner;
            mDevice = device;
        }

        public void Link()
        {
            onConsole?.Invoke("[" + mDevice.Name + "] CPLLCSDKCapabilities.Link");
            SOLNOTECCapabilities c = mDevice.Capabilities;
            // Built in a local list first, so mFeatures is not exposed half-built while
            // capabilities are checked.
            List<CPLLCSDKFeature> features = new List<CPLLCSDKFeature>();
            if (c.deviceInformation != null)
                features.Add(new CPLLCSDKFeatureDeviceInformation(mOwner, c.deviceInformation));
            if (c.devicePower != null)
                features.Add(new CPLLCSDKFeaturePower(mOwner, c.devicePower));
            if (c.menuButton != null)
                features.Add(new CPLLCSDKFeatureButtons(mOwner, new Dictionary<string, Action<SOLNOTECCommandFunction>>
                {
                    { "up", c.menuButton.onUp }, { "down", c.menuButton.onDown }, { "left", c.menuButton.onLeft },
                    { "right", c.menuButton.onRight }, { "select", c.menuButton.onSelect }, { "menu", c.menuButton.onMenu },
                    { "settings", c.menuButton.onSettings }, { "back", c.menuButton.onBack }, { "info", c.menuButton.onInfo },
                    { "exit", c.menuButton.onExit }
                }));
            if (c.mediaMenuButton != null)
                features.Add(new CPLLCSDKFeatureButtons(mOwner, new Dictionary<string, Action<SOLNOTECCommandFunction>>
                {
                    { "red", c.mediaMenuButton.onColorButtonRed }, { "green", c.mediaMenuButton.onColorButtonGreen },
                    { "blue", c.mediaMenuButton.onColorButtonBlue }, { "yellow", c.mediaMenuButton.onColorButtonYellow }
                }));
            if (c.mediaPlayback != null)
                features.Add(new CPLLCSDKFeaturePlayback(mOwner, c.mediaPlayback));
            if (c.mediaDevice != null)
                features.Add(new CPLLCSDKFeatureMedia(mOwner, c.mediaDevice));

            // Runs before the swap because Withdraw walks the current mFeatures; without it a
            // repeated Link would leave the previous features' properties and actions on the
            // entity.
            Withdraw();
            lock (mLock)
                mFeatures = features;
            // The callbacks are assigned before f.Link because the actions created during Link
            // take onConsole and onException at that point. If one feature fails to link, the
            // error is reported and the others still link.
            each("Link", f => { f.onConsole = onConsole; f.onException = onException; f.Link(); });
        }

        public void Update()
        {
            each("Update", f => f.Update());
        }

        public void Offline()
        {
            each("Offline", f => f.Offline());
        }

        /// <summary>
        /// Licensed, with the parent online and the device available, the values are written;
        /// otherwise the features go offline.
        /// </summary>
        public void licenseStateChanged(bool state, bool parentOnline)
        {
            // All three must hold: with state and parentOnline true but isAvailable false, the
            // features go offline.
            if (state && parentOnline && mDevice.isAvailable)
                Update();
            else
                Offline();
        }

        public void Withdraw()
        {
            each("Withdraw", f => f.Withdraw());
        }

        public void Dispose()
        {
            // Withdraw runs first because the features must still be in the list to be taken off;
            // the empty list then makes later Update or Offline calls do nothing.
            Withdraw();
            lock (mLock)
                mFeatures = new List<CPLLCSDKFeature>();
        }

        /// <summary>
        /// A failure in one feature is reported under the step name, for example "[name]
        /// CPLLCSDKCapabilities.Update", and the loop goes on to the next feature; with no
        /// onException the error is dropped.
        /// </summary>
        private void each(string step, Action<CPLLCSDKFeature> run)
        {
            List<CPLLCSDKFeature> features;
            lock (mLock)
                features = new List<CPLLCSDKFeature>(mFeatures);
            foreach (CPLLCSDKFeature feature in features)
            {
                try
                {
                    run(feature);
                }
                catch (Exception ex)
                {
                    onException?.Invoke("[" + mDevice.Name + "] CPLLCSDKCapabilities." + step, ex);
                }
            }
        }
    }
}
