/*
 * Stand-in for Crestron's driver entity (Crestron's SDK cannot be had here): what the host sees of
 * a driver. It holds property values and actions by name; the host reads the values, runs an
 * action with an argument, and listens to DefinitionChanged and PropertyChanged. While a batch
 * from PropertyChangeTracker is open, property changes are held and reported when it ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Crestron.DeviceDrivers.EntityModel
{
    public class DriverEntity
    {
        /// <summary>
        /// Raised with the property name and its new value, null when it was removed.
        /// </summary>
        public event Action<string, object> PropertyChanged;
        public event Action DefinitionChanged;

        private readonly object mLock = new object();
        private readonly Dictionary<string, object> mValues = new Dictionary<string, object>();
        private readonly Dictionary<string, DriverEntityAction> mActions = new Dictionary<string, DriverEntityAction>();

        public DriverEntity()
        {
            PropertyChangeTracker = new PropertyChangeTracker(this);
        }

        public PropertyChangeTracker PropertyChangeTracker { get; }

        public void RaiseDefinitionChangedEvent()
        {
            DefinitionChanged?.Invoke();
        }

        public IReadOnlyDictionary<string, object> PropertyValues
        {
            get { lock (mLock) return new Dictionary<string, object>(mValues); }
        }

        public IList<DriverEntityAction> Actions
        {
            get { lock (mLock) return mActions.Values.ToList(); }
        }

        public void SetPropertyValue(string name, object value)
        {
            lock (mLock) mValues[name] = value;
            PropertyChangeTracker.changed(name, value);
        }

        public void RemoveProperty(string name)
        {
            lock (mLock)
                if (!mValues.Remove(name)) return;
            PropertyChangeTracker.changed(name, null);
        }

        public void AddAction(DriverEntityAction action)
        {
            lock (mLock) mActions[action.Name] = action;
        }

        public void RemoveAction(string name)
        {
            lock (mLock) mActions.Remove(name);
        }

        /// <summary>
        /// Runs the named action with the host's argument; false when there is no such action.
        /// </summary>
        public bool ExecuteAction(string name, string argument)
        {
            DriverEntityAction action;
            lock (mLock)
                if (!mActions.TryGetValue(name, out action)) return false;
            action.Execute(argument);
            return true;
        }

        internal void raisePropertyChanged(string name, object value)
        {
            PropertyChanged?.Invoke(name, value);
        }
    }

    /// <summary>
    /// One action the host can run: its label, the label of its argument and the property that
    /// holds its choices, if any.
    /// </summary>
    public class DriverEntityAction
    {
        public string Name { get; set; }
        public string Label { get; set; }
        public string ParameterLabel { get; set; }
        public string ChoicesPropertyName { get; set; }
        public Action<string> Execute { get; set; }
    }

    public class PropertyChangeTracker
    {
        private readonly DriverEntity mEntity;
        private readonly object mLock = new object();
        private readonly Dictionary<string, object> mHeld = new Dictionary<string, object>();
        private int mBatches;

        internal PropertyChangeTracker(DriverEntity entity)
        {
            mEntity = entity;
        }

        /// <summary>
        /// Holds property changes until the returned object is disposed; with reportAll every
        /// property is reported then, not only the changed ones.
        /// </summary>
        public IDisposable StartBatchedUpdate(bool reportAll)
        {
            lock (mLock) mBatches++;
            return new Batch(this, reportAll);
        }

        internal void changed(string name, object value)
        {
            lock (mLock)
            {
                if (mBatches > 0)
                {
                    mHeld[name] = value;
                    return;
                }
            }
            mEntity.raisePropertyChanged(name, value);
        }

        private void end(bool reportAll)
        {
            Dictionary<string, object> held;
            lock (mLock)
            {
                if (--mBatches > 0) return;
                held = new Dictionary<string, object>(mHeld);
                mHeld.Clear();
            }
            if (reportAll)
                foreach (KeyValuePair<string, object> pair in mEntity.PropertyValues)
                    held[pair.Key] = pair.Value;
            foreach (KeyValuePair<string, object> pair in held)
                mEntity.raisePropertyChanged(pair.Key, pair.Value);
        }

        private class Batch : IDisposable
        {
            private PropertyChangeTracker mTracker;
            private readonly bool mReportAll;

            public Batch(PropertyChangeTracker tracker, bool reportAll)
            {
                mTracker = tracker;
                mReportAll = reportAll;
            }

            public void Dispose()
            {
                mTracker?.end(mReportAll);
                mTracker = null;
            }
        }
    }
}
