/*
 * One capability of a device as the owner's entity shows it: the properties and actions a feature
 * publishes on Link are remembered, so Withdraw can take them all off again. Update writes the
 * current values and Offline shows the feature offline.
 */
using System;
using System.Collections.Generic;
using SOLNOTEC.BaseClass.EntityModel;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.EntityModel.Feature
{
    public abstract class CPLLCSDKFeature
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;

        protected readonly ICPLLCOwner owner;
        private readonly List<ICPLLCProperty> mProperties = new List<ICPLLCProperty>();
        private readonly List<string> mActions = new List<string>();

        protected CPLLCSDKFeature(ICPLLCOwner owner)
        {
            this.owner = owner;
        }

        public abstract void Link();

        public virtual void Update()
        {
        }

        public virtual void Offline()
        {
        }

        public void Withdraw()
        {
            onConsole?.Invoke(GetType().Name + ".Withdraw");
            foreach (ICPLLCProperty property in mProperties)
                property.Remove();
            foreach (string name in mActions)
                SOLNOTECAction.Remove(owner, name);
            mProperties.Clear();
            mActions.Clear();
        }

        protected SOLNOTECProperty<T> property<T>(string name)
        {
            SOLNOTECProperty<T> property = new SOLNOTECProperty<T>(owner, name);
            mProperties.Add(property);
            return property;
        }

        protected void action<T>(string name, Action<T> run)
        {
            SOLNOTECAction.get<T>(owner, name, name, null, onConsole, onException, null).onExecuted += (args, action) => run(args);
            mActions.Add(name);
        }
    }
}
