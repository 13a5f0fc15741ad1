/*
 * A property the owner's entity shows the host: it is published when created, setting Value
 * publishes the new value, and Remove takes it off the entity.
 */
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.BaseClass.EntityModel
{
    public interface ICPLLCProperty
    {
        void Remove();
    }

    public class SOLNOTECProperty<T> : ICPLLCProperty
    {
        private readonly ICPLLCOwner mOwner;
        private readonly string mName;
        private T mValue;

        public SOLNOTECProperty(ICPLLCOwner owner, string name)
        {
            mOwner = owner;
            mName = name;
            mOwner.Entity.SetPropertyValue(mName, mValue);
        }

        public T Value
        {
            get => mValue;
            set
            {
                mValue = value;
                mOwner.Entity.SetPropertyValue(mName, value);
            }
        }

        public void Remove()
        {
            mOwner.Entity.RemoveProperty(mName);
        }
    }
}
