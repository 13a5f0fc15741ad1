/*
 * Decides whether debug output is on for a module and starts its logger when it turns on. The
 * decision combines the atStart setting, two flag files and an optional alsoOn function that is
 * polled. One flag file is named after the assembly and the other is global for all modules. A
 * change in any of these leads to computeOn, which recalculates the switch and raises onChanged
 * only when it flips. Start must be called to begin watching, and until then only atStart counts.
 * Dispose stops the watchers and the logger and makes later callbacks return early.
 */
using System;
using System.Reflection;
using SOLNOTEC.Support;
using Crestron.SimplSharp;

namespace SOLNOTEC.License
{
    public class SOLNOTECDebugSwitch : IDisposable
    {
        /// <summary>
        /// Called outside the lock with the new value each time the switch flips.
        /// </summary>
        public Action<bool> onChanged;
        public Action<string, Exception> onException;
        public Action<string> onConsole;
        /// <summary>
        /// Optional extra condition; it must be assigned before Start, since a null value there
        /// means no polling is ever set up.
        /// </summary>
        public Func<bool> alsoOn;

        private readonly object mLock = new object();

        private SOLNOTECLogger mLogger = new SOLNOTECLogger();

        private bool mIsOn = false;

        private string mDriverVersion = SOLNOTECLicenseFiles.cDriverVersionDefault;
        private Assembly mAssembly;
        private string mModule;
        private bool mAtStart;
        private SOLNOTECFileFlag mModuleFlag;
        private SOLNOTECFileFlag mGlobalFlag;
        private SOLNOTECPolling mPolling;
        private bool mAlsoOn = false;
        private bool mDisposed = false;

        /// <summary>
        /// With atStart true the switch is on and the logger runs from construction, and it never
        /// turns off because computeOn always counts mAtStart.
        /// </summary>
        public SOLNOTECDebugSwitch(Assembly assembly, string module, bool atStart)
        {
            mAssembly = assembly;
            mModule = module;
            mAtStart = atStart;
            isOn = atStart;
            if (isOn) start();
        }

        public SOLNOTECLogger Logger
        {
            get => mLogger;
            private set => mLogger = value;
        }

        public bool isOn { get => mIsOn; private set => mIsOn = value; }

        public string driverVersion { get => mDriverVersion; private set => mDriverVersion = value; }

        public void Dispose()
        {
            onConsole?.Invoke("SOLNOTECDebugSwitch.Dispose");
            mDisposed = true;
            mPolling?.Dispose();
            mModuleFlag?.Dispose();
            mGlobalFlag?.Dispose();
            Logger?.Stop();
        }

        public void Start()
        {
            // The flag file is named after the assembly, whereas console lines use the module text
            // passed to the constructor.
            string lModule = mAssembly.GetName().Name;

            driverVersion = SOLNOTECLicenseFiles.driverVersion(mAssembly);
            // An empty result from the lookup falls back to the default version string.
            if (driverVersion == string.Empty) driverVersion = SOLNOTECLicenseFiles.cDriverVersionDefault;

            onConsole?.Invoke($"SOLNOTECDebugSwitch.Start {lModule}");

            if (mAtStart) CrestronConsole.PrintLine(mModule + " " + driverVersion + ": Starting to watch for debugging");

            // assemble full path to flag files

            string lDebugDir = SOLNOTECLicenseFiles.cGlobalDebugDir;

            mModuleFlag = new SOLNOTECFileFlag(lDebugDir, lModule); // general debug flag
            mGlobalFlag = new SOLNOTECFileFlag(lDebugDir, SOLNOTECLicenseFiles.cGlobalDriver); // global debug flag for all modules

            foreach (SOLNOTECFileFlag lFlagFile in new[] { mModuleFlag, mGlobalFlag })
            {
                lFlagFile.onException = flagFileException;
                lFlagFile.onChanged = flagFile_Changed;
                lFlagFile.Start();
            }

            // any additional debug flag to watch for

            if (alsoOn == null) return; // no additional activation flag function, so skip this step

            // polling timer to see if additional activation conditions exist

            mPolling = new SOLNOTECPolling();

            mPolling.lowPriority = false;

            mPolling.onException = pollingException;

            mPolling.onTimedout = pollingTimedOut;

            mPolling.Start(30);

            // Evaluates alsoOn once now instead of waiting for the first poll.
            pollingTimedOut();
        }

        /// <summary>
        /// An exception from alsoOn is reported and treated as false; computeOn runs only when the
        /// result differs from the previous one.
        /// </summary>
        private void pollingTimedOut()
        {
            if (mDisposed) return;
            var isAlsoOn = false;

            try
            {
                isAlsoOn = alsoOn?.Invoke() == true;
            }
            catch (Exception ex)
            {
                onException?.Invoke("SOLNOTECDebugSwitch.pollingTimedOut: alsoOn", ex);
            }

            if (isAlsoOn == mAlsoOn) return;
            mAlsoOn = isAlsoOn;
            computeOn();
        }

        public void Log(string message)
        {
            Logger.Log(message);
        }

        private void computeOn()
        {
            onConsole?.Invoke("SOLNOTECDebugSwitch.computeOn");
            if (mDisposed) return;

            bool lOn;
            lock (mLock)
            {
                // Any one source is enough to turn debugging on.
                if (mAtStart || mAlsoOn || mModuleFlag?.isSet == true || mGlobalFlag?.isSet == true) lOn = true;
                else lOn = false;

                // No change means no console line and no onChanged call.
                if (lOn == isOn) return;

                CrestronConsole.PrintLine(mModule + " " + driverVersion + ": Switching Debugging " + (lOn ? "ON" : "OFF"));
                isOn = lOn;

                // Turning on starts the logger; turning off leaves it running, and only Dispose
                // stops it.
                if (lOn) start();
            }

            onChanged?.Invoke(lOn);
        }

        private void start()
        {
            Logger.Start();

            // Assigns the console display only if none is set, so a handler supplied by the caller
            // is kept.
            if (Logger.displayMessage == null) Logger.displayMessage = displayDebugMessage;
        }

        private void flagFileException(string msg, Exception e)
        {
            onException?.Invoke(msg, e);
        }

        /// <summary>
        /// The value passed in is unused; computeOn reads isSet from both flags instead.
        /// </summary>
        private void flagFile_Changed(bool b)
        {
            computeOn();
        }

        private void pollingException(string msg, Exception e)
        {
            onException?.Invoke(msg, e);
        }

        private void displayDebugMessage(string message)
        {
            CrestronConsole.PrintLine(mModule + " " + message);
        }
    }
}
