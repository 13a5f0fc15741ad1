/*
 * An action on the owner's entity that the host can run with an argument. get registers it
 * (replacing an action of the same name) and returns it; the host's argument text is turned into
 * T and handed to onExecuted. Remove takes an action off the entity.
 */
using System;
using System.Globalization;
using Crestron.DeviceDrivers.EntityModel;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.BaseClass.EntityModel
{
    public static class SOLNOTECAction
    {
        /// <summary>
        /// onConsole logs each run and onException receives what a handler throws; either may be
        /// null, and without onException the exception reaches the host.
        /// </summary>
        public static SOLNOTECAction<T> get<T>(ICPLLCOwner owner, string name, string friendly, string parameter, Action<string> onConsole, Action<string, Exception> onException, string choicesPropertyName)
        {
            SOLNOTECAction<T> action = new SOLNOTECAction<T>(name, onConsole, onException);
            owner.Entity.AddAction(new DriverEntityAction
            {
                Name = name,
                Label = friendly,
                ParameterLabel = parameter,
                ChoicesPropertyName = choicesPropertyName,
                Execute = action.execute
            });
            return action;
        }

        public static void Remove(ICPLLCOwner owner, string name)
        {
            owner.Entity.RemoveAction(name);
        }
    }

    public class SOLNOTECAction<T>
    {
        public event Action<T, SOLNOTECAction<T>> onExecuted;

        private readonly Action<string> mConsole;
        private readonly Action<string, Exception> mException;

        internal SOLNOTECAction(string name, Action<string> onConsole, Action<string, Exception> onException)
        {
            Name = name;
            mConsole = onConsole;
            mException = onException;
        }

        public string Name { get; }

        internal void execute(string argument)
        {
            mConsole?.Invoke("SOLNOTECAction " + Name + "(" + argument + ")");
            try
            {
                onExecuted?.Invoke(convert(argument), this);
            }
            catch (Exception ex) when (mException != null)
            {
                mException("SOLNOTECAction " + Name, ex);
            }
        }

        /// <summary>
        /// An empty argument gives default(T); an enum is parsed by name, ignoring case.
        /// </summary>
        private static T convert(string argument)
        {
            if (typeof(T) == typeof(string)) return (T)(object)argument;
            if (string.IsNullOrWhiteSpace(argument)) return default(T);
            if (typeof(T).IsEnum) return (T)Enum.Parse(typeof(T), argument.Trim(), true);
            return (T)Convert.ChangeType(argument.Trim(), typeof(T), CultureInfo.InvariantCulture);
        }
    }
}
