/*
 * The features a device's capabilities publish: device information, power with its state and
 * on/off/toggle actions, one action a button, the playback features a device offers, and the media
 * nodes, connectors and routes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SOLNOTEC.BaseClass;
using SOLNOTEC.BaseClass.EntityModel;
using SOLNOTEC.BaseClass.EntityModel.AV;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.EntityModel.Feature
{
    /// <summary>
    /// Link must run before Update, because the three properties are created in Link and Update
    /// writes to them.
    /// </summary>
    public class CPLLCSDKFeatureDeviceInformation : CPLLCSDKFeature
    {
        private readonly SOLNOTECDeviceInformation mInformation;
        private SOLNOTECProperty<string> mManufacturer, mModel, mSerialNumber;

        public CPLLCSDKFeatureDeviceInformation(ICPLLCOwner owner, SOLNOTECDeviceInformation information) : base(owner)
        {
            mInformation = information;
        }

        public override void Link()
        {
            mManufacturer = property<string>("manufacturer");
            mModel = property<string>("model");
            mSerialNumber = property<string>("serialNumber");
            Update();
        }

        /// <summary>
        /// Reads the device's information object each time, so values changed on the device appear
        /// at the next Update.
        /// </summary>
        public override void Update()
        {
            mManufacturer.Value = mInformation.manufacturer;
            mModel.Value = mInformation.model;
            mSerialNumber.Value = mInformation.serialNumber;
        }
    }

    /// <summary>
    /// Publishes the power state as text and the powerOn, powerOff and powerToggle actions.
    /// </summary>
    public class CPLLCSDKFeaturePower : CPLLCSDKFeature
    {
        private readonly SOLNOTECDevicePower mPower;
        private SOLNOTECProperty<string> mState;

        public CPLLCSDKFeaturePower(ICPLLCOwner owner, SOLNOTECDevicePower power) : base(owner)
        {
            mPower = power;
        }

        public override void Link()
        {
            mState = property<string>("powerState");
            // The argument is ignored, and the handler is read when the action runs, not when it
            // is linked.
            action<string>("powerOn", args => mPower.onOn?.Invoke());
            action<string>("powerOff", args => mPower.onOff?.Invoke());
            action<string>("powerToggle", args => mPower.onToggle?.Invoke());
            Update();
        }

        public override void Update()
        {
            // For example, PoweringOff is published as "PoweringOff".
            mState.Value = mPower.state.ToString();
        }

        /// <summary>
        /// An offline device has no known power state.
        /// </summary>
        public override void Offline()
        {
            // The property stays on the entity with no value, and the next Update writes the state
            // again.
            mState.Value = null;
        }
    }

    /// <summary>
    /// One action for each named button that has a handler, run with the host's button function.
    /// </summary>
    public class CPLLCSDKFeatureButtons : CPLLCSDKFeature
    {
        /// <summary>
        /// Kept as given; handlers are filtered at Link.
        /// </summary>
        private readonly IEnumerable<KeyValuePair<string, Action<SOLNOTECCommandFunction>>> mButtons;

        public CPLLCSDKFeatureButtons(ICPLLCOwner owner, IEnumerable<KeyValuePair<string, Action<SOLNOTECCommandFunction>>> buttons) : base(owner)
        {
            mButtons = buttons;
        }

        public override void Link()
        {
            // T is inferred as SOLNOTECCommandFunction, so each action parses the host's argument
            // into a button function, and an empty argument gives Pulse.
            foreach (KeyValuePair<string, Action<SOLNOTECCommandFunction>> button in mButtons.Where(b => b.Value != null))
                action(button.Key, button.Value);
        }
    }

    /// <summary>
    /// Lists the playback features whose flags are set; a device with none publishes nothing.
    /// </summary>
    public class CPLLCSDKFeaturePlayback : CPLLCSDKFeature
    {
        private readonly SOLNOTECMediaPlayback mPlayback;

        public CPLLCSDKFeaturePlayback(ICPLLCOwner owner, SOLNOTECMediaPlayback playback) : base(owner)
        {
            mPlayback = playback;
        }

        public override void Link()
        {
            // Substring(3) removes the "has" prefix, so a device with hasPlay and hasStop set
            // publishes "Play" and "Stop" joined by ", ".
            List<string> features = typeof(SOLNOTECMediaPlayback).GetProperties()
                .Where(p => p.PropertyType == typeof(bool) && (bool)p.GetValue(mPlayback))
                .Select(p => p.Name.Substring(3)).ToList();
            // There is no Update or Offline override, so this list is fixed when Link runs.
            if (features.Count > 0)
                property<string>("playbackFeatures").Value = string.Join(", ", features);
        }
    }

    public class CPLLCSDKFeatureMedia : CPLLCSDKFeature
    {
        private readonly SOLNOTECMediaDevice mMedia;
        private SOLNOTECProperty<string> mRoutes;

        public CPLLCSDKFeatureMedia(ICPLLCOwner owner, SOLNOTECMediaDevice media) : base(owner)
        {
            mMedia = media;
        }

        public override void Link()
        {
            // Nodes, connectors and available routes are written only here; a change to them needs
            // a new Link.
            property<string>("mediaNodes").Value = string.Join(", ", mMedia.nodes.Select(n => n.Key + "=" + n.Value.Name + " (" + string.Join("/", n.Value.ContentAttributes ?? new List<SOLNOTECMediaDeviceContentAttribute>()) + ")"));
            property<string>("mediaConnectors").Value = string.Join(", ", mMedia.connectors.Select(c => c.Key + "=" + c.Value.Name + " (" + c.Value.Type + ", node " + c.Value.Node + ")"));
            // A route "out1" with video "in1/in2", audio "in1" and the permanent flag appears as
            // "out1<-video in1/in2 audio in1 (permanent)".
            property<string>("mediaAvailableRoutes").Value = string.Join(", ", mMedia.availableRoutes.Select(r => r.Key + "<-video " + string.Join("/", r.Value.VideoSources ?? new List<string>()) + " audio " + string.Join("/", r.Value.AudioSources ?? new List<string>()) + (r.Value.PermanentlyActive ? " (permanent)" : string.Empty)));
            mRoutes = property<string>("mediaActiveRoutes");
            Update();
        }

        public override void Update()
        {
            // Offline is not overridden, so the last active routes stay shown while the device is
            // offline.
            mRoutes.Value = string.Join(", ", mMedia.activeRoutes.Select(r => r.Key + "<-video " + r.Value.Video + " audio " + r.Value.Audio));
        }
    }
}
