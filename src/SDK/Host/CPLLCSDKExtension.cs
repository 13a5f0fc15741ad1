/*
 * Base for driver extensions such as Extension. The constructor sets up debug logging, then
 * licensing, then the debug switch, and derived classes react through the virtual debuggingChanged
 * and licenseStateChanged hooks. A token-guarded retry scheme lets linkAgain create or nudge a
 * SOLNOTECPolling object whose timeout runs the caller's link action, while linkDone cancels
 * pending runs by bumping linkToken. ApplyConfigurationItems applies a changed LICENSE_KEY once no
 * errors are recorded. On the first begin-apply pass, while polling is pending, it drops
 * already-configured soft errors before returning.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using Crestron.DeviceDrivers.SDK;
using SOLNOTEC.Support;
using SOLNOTEC.License;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using SOLNOTEC.SDK.Extension;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace SOLNOTEC.SDK.Host
  {
  public class CPLLCSDKExtension : CPLLCSDKExtensionBase
    {
    private LicenseKey licKey;
    private SOLNOTECDebugSwitch debugSwitch;

    private bool licenseManager = false;        // is this node the license manager?

    //----------------

    private bool useNativePoolsMod;

    //----------------

    private readonly Object pollLock = new Object();
    /// <summary>
    /// Stays true only until the first apply call that is neither a value-applying step nor the
    /// pre-init step.
    /// </summary>
    private bool writeProtectActions = true;
    private bool isWriteProtectActions;         // are writes still in protect actions?

    private SOLNOTECPolling polling;

    /// <summary>
    /// linkDone bumps linkToken to cancel pending runs. linkThread and linkTokenExec record the run
    /// in progress, and linkStop blocks any restart after Dispose.
    /// </summary>
    private int linkToken;
    private Thread linkThread;                  // The last thread into LinkAgain
    private int linkTokenExec;                  // Current linkToken we are in or just finishing
    private volatile bool linkStop;             // Force a stop now

    internal LicenseKey lickey() { return licKey; }
    internal void lickey(LicenseKey licKey) { this.licKey = licKey; }

    internal SOLNOTECDebugSwitch dbgswch() { return debugSwitch; }
    internal void dbgswch(SOLNOTECDebugSwitch debugSwitch) { this.debugSwitch = debugSwitch; }

    internal SOLNOTECLogger debuglog() { return dbgswch().Logger; }

    //-------------------------------------------------

    public bool isLicenseManager { get { return licenseManager; } }

    private void setLicenseManager(bool licenseManager) { this.licenseManager = licenseManager; }

    public bool useNativePools { get { return useNativePoolsMod; } }

    private void setUseNativePools(bool useNativePoolsMod) { this.useNativePoolsMod = useNativePoolsMod; }

    //-------------------------------------------------

    protected CPLLCSDKExtension(DriverControllerCreationArgs args, DriverImplementationResources resources, SOLNOTECBaseDevice device, CPLLCSDKDeviceSettings settings, string module) :
      base(args, resources, "SOLNOTEC.SDK.Host")
      {
      // Assigned before the try block, so it is set even if the rest of the setup throws.
      SOLNOTECPolling.ambient = this;                  // Use extension object as Ambient object

      try
        {
        Entity = this;
        Base = this;
        this.Device = device;
        Settings = settings;
        _module = module;
                                                    // Need functioning logging in debugSwitch constructor.
        setUseNativePools(nativePools(args));
        dbgswch(new SOLNOTECDebugSwitch(Assembly.GetExecutingAssembly(), module, CPLLCIO.isTesting()));
        onConsole = logConsole;                     // Mainline logging starts after debug switch is constructed.
        // From here on, the testing state follows the debug switch rather than a fixed value.
        isTesting = dbgswch().isOn;
        Settings.isTesting = isTesting;
        // Settings without a UI have their properties UI removed.
        if (!Settings.hasUi)
          removePropertiesUI();

        onConsole?.Invoke($"SOLNOTEC.SDK.Host: CPLLCSDKExtension created! isTesting is {isTesting}");

        establishLicense();                             // establishLicense must power up first!!
        establishDebugging();
        }

      catch (Exception ex)                              // Most code isn't run yet when exception is encountered.
        { onException("SOLNOTEC.SDK.Host", ex); }
      }

    //-------------------------------------------------

    public override void Dispose()
      {
      onConsole?.Invoke("SOLNOTEC.SDK.Host: CPLLCSDKExtension dispose called!");

      // lickey() stays null for the license manager, hence the null-conditional calls.
      lickey()?.Dispose();
      dbgswch()?.Dispose();

      // Passing true sets linkStop, so no later linkAgain can restart polling.
      linkDone(true);           // Stops an existing polling thread for good.

      SOLNOTECPolling.release(this);              // Allow for the polling Thread to exit

      base.Dispose();
      }

    //-------------------------------------------------
    // This function is protected such that only derived children can call it!

    protected void linkAgain(Action link)
      {
      onConsole?.Invoke("SOLNOTEC.SDK.Host: CPLLCSDKExtension linkAgain called!");

      int pollToken;

      lock (pollLock)
        {
        if (linkStop)
          return;

        // Rejects a call made from inside a link run whose token linkDone bumped from another
        // thread. A run that calls linkDone itself stays matched and may reschedule.
        if ((linkThread == Thread.CurrentThread) && linkTokenExec != linkToken)
          {
          onConsole?.Invoke("SOLNOTEC.SDK.Host: CPLLCSDKExtension linkAgain attempted reenter!");
          return;
          }

        // The captured token lets timeouts run link only until the next linkDone.
        pollToken = linkToken;

        bool start;

        if ((start = (polling == null)))
          {
          polling = new SOLNOTECPolling();
          polling.scope = this;
          polling.onException = onException;
          polling.backoffMaximum = 900;              // Seconds between reads; there is no loss of information at the 15 minute mark
          }

        // Reassigned on every call, so the newest link action and token are used even when polling
        // already exists.
        polling.onTimedout = linkTimeout;
        if (start)
          polling.Start(60);                          // Schedule 1 minute intervals.

        polling.Failed();                             // But sometimes don't wait.
        }

      void linkTimeout()
        {
        linkAgainTimeout(link, pollToken);
        }
      }

    private void linkAgainTimeout(Action link, int token)
      {
      onConsole?.Invoke($"SOLNOTEC.SDK.Host: linkTimeout Token: {token}");

      lock (pollLock)
        {
        // A timeout from a cancelled or stopped cycle returns without running link.
        if (linkStop || (token != linkToken))
          return;

        // Recorded so that a linkAgain called from inside link can detect a stale run.
        linkThread = Thread.CurrentThread;
        linkTokenExec = token;
        }

      try
        {
        link?.Invoke();
        }

      finally
        {
        // Cleared in finally so that an exception in link does not leave the thread marked as
        // linking.
        lock (pollLock)
          { linkThread = null; }
        }
      }

    //---

    protected void linkDone()
      {
      onConsole?.Invoke("SOLNOTEC.SDK.Host: CPLLCSDKExtension linkDone called");

      linkDone(false);
      }

    private void linkDone(bool stop)
      {
      onConsole?.Invoke($"SOLNOTEC.SDK.Host: CPLLCSDKExtension linkDone called stop={stop}");

      SOLNOTECPolling oldPolling;

      lock (pollLock)
        {
        if (stop)
          linkStop = true;                      // Stop linkAgain() from kicking off another poll iteration

        linkToken++;
        // When called from inside the link action, this keeps that run matched to the new token so
        // it may still call linkAgain.
        if (linkThread == Thread.CurrentThread)
          linkTokenExec = linkToken;

        oldPolling = polling;
        polling = null;
        }

      // Disposed outside the lock after the field is cleared, so a new linkAgain creates a fresh
      // polling object.
      oldPolling?.Dispose();
      }

    //-------------------------------------------------

    protected void establishDebugging()
      {
      onConsole?.Invoke("SOLNOTEC.SDK.Host: CPLLCSDKExtension establishDebugging called.");

      dbgswch().onException = onException;             // For Debug exceptions, onException will be used regardless of whether debug is on or off
      dbgswch().onConsole = isTesting ? toConsole : null;   // onConsole cannot be used for Thread, etc. support exceptions, but those become more optional.
      dbgswch().onChanged = debugSwitchChanged;
      // alsoOn lets the host's init logger debug flag turn debugging on as well.
      dbgswch().alsoOn = InitializeExtensions;

      dbgswch().Start();
      }

    private void debugSwitchChanged(bool b)
      {
      // The argument is ignored and the switch's current state is read instead.
      b = dbgswch().isOn;
      isTesting = b;
      Settings.isTesting = b;
      dbgswch().onConsole = b ? toConsole : null;                 // This must be done before propogation to the node

      onConsole?.Invoke($"SOLNOTEC.SDK.Host: debugSwitchChanged({b}) called (nd={nd != null})");

      if (nd != null)
        nd.onConsole = b ? toConsole : null;                              // Pass through debug state to node

      // Derived classes get the final state after the console routing has been updated.
      debuggingChanged(b);
      }

    public virtual void debuggingChanged(bool on)
      {
      }

    protected void establishLicense()
      {
      string thisModule = Assembly.GetExecutingAssembly().GetName().Name;

      // The license manager assembly is always licensed and never creates a LicenseKey.
      setLicenseManager(thisModule == "License.Manager");
      onConsole?.Invoke($"SOLNOTEC.SDK.Host: CPLLCSDKExtension establishLicense called with module of {thisModule} (isLicenseManager: {isLicenseManager})");

      if (isLicenseManager)
        {
        isLicensed = true;
        return;
        }

      lickey(new LicenseKey(Assembly.GetExecutingAssembly(), 7200));

      lickey().setID(Settings.licenseKey);
      lickey().setBundle(Settings.licenseBundle);

      // The starting state is read before the handler is attached; later changes come through
      // licenseChanged.
      isLicensed = lickey().isLicensed;
      lickey().onLicensed = licenseChanged;
      }

    public override void onEnd(bool reset)
      {
      onConsole?.Invoke($"SOLNOTEC.SDK.Host: CPLLCSDKExtension onEnd(reset={reset}) called isLicensed={isLicensed}");

      base.onEnd(reset);

      // An unlicensed extension reports expiry at the end of every configuration pass.
      if (!isLicensed)
        onLicenseExpired();
      }

    protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
      {
      onConsole?.Invoke($"SOLNOTEC.SDK.Host: ApplyConfigurationItems(action={action}, stepId={stepId}");

      // On the first begin-apply call, isWriteProtectActions becomes true, and writeProtectActions
      // is then cleared. Every later begin-apply call leaves it false.
      isWriteProtectActions = writeProtectActions && action == DataDrivenConfigurationController.ApplyConfigurationAction.ActionBeginApplyingConfiguration;

      if (action != DataDrivenConfigurationController.ApplyConfigurationAction.ActionApplyingConfigurationItemValues && stepId != "ddc-pre-init")
        writeProtectActions = false;

      if (stepId == "ddc-pre-init")
        return null;

      base.ApplyConfigurationItems(action, stepId, values);

      //-------------------------------------------------
      // When all apply parts have finished, apply new KEY.

      if (eDict.Count == 0 && !isLicenseManager)
        {
        // The key is re-read from the node only when the attribute changed; otherwise the
        // previously held _licenseKey is passed again.
        bool ctnsKey = Attributes.ContainsKey("LICENSE_KEY");
        bool changed = ctnsKey && Attributes["LICENSE_KEY"].Changed;

        if (changed)
          _licenseKey = nd.getString("LICENSE_KEY");

        // applyKey can raise onLicensed, which reaches licenseChanged and then
        // licenseStateChanged.
        lickey().applyKey(ctnsKey, changed, _licenseKey);               // Triggers onLicensed() event
        }

      onConsole?.Invoke("SOLNOTEC.SDK.Host: ApplyConfigurationItems done");

      return handleApplyConfigurationItemsReturn();
      }

    #region API: DDE Applying Configuration

    //-------------------------------------------------
    // Call here at the end of ApplyConfigurationItems()

    protected void establishConfiguration(DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc func)
      {
      onConsole?.Invoke("SOLNOTEC.SDK.Host: establishConfiguration called");

      endExtension(func);
      }

    public static bool nativePools(DriverControllerCreationArgs args)
      {
      // Always returns false, so useNativePools is false for every driver.
      return false;
      }

    public ConfigurationItemErrors handleApplyConfigurationItemsReturn()
      {
      onConsole?.Invoke($"SOLNOTEC.SDK.Host: handleApplyConfigurationItemsReturn (action: {isWriteProtectActions} )");

      if (isWriteProtectActions)          // Write-protect _URL and such to avoid second ApplyConfigurationAction
        {
        bool polling;

        lock (pollLock)
          { polling = this.polling != null; }

        // Already-configured soft errors are dropped only when polling exists and a begin-apply
        // pass is protected.
        if (polling)               // Only bother if we will be polling shortly
          {
          List<string> removeKeys = new List<string>();                       // Modifying a container while being enumerated is a no-no!

          foreach (KeyValuePair<string, string> pair in eDict)
            {
            if (pair.Value == CPLLCIO.SOFT_ERROR_ALREADY_CONFIGURED)        // Mask out the "CPLLCIO.SOFT_ERROR_ALREADY_CONFIGURED" as it will be corrected later.
              removeKeys.Add(pair.Key);
            }

          foreach (string key in removeKeys)
            eDict.Remove(key);

          if (removeKeys.Count > 0)
            onConsole?.Invoke("SOLNOTEC.SDK.Host: ApplyConfigurationItems FCIK - refetching");
          }
        }

      return base.handleApplyConfigurationItemsReturn();
      }

    //-------------------------------------------------
    // For safety/best-practice, call an onInvalidXxxx() function
    // to eliminate an error in a well-documented way...

    protected void invalidIPAddress()
      {
      // Each invalid call marks the matching error in eDict and on the node through CPLLCIO.
      onConsole?.Invoke("SOLNOTEC.SDK.Host: invalidIPAddress");

      CPLLCIO.invalidIPAddress(eDict, nd);
      }

    protected void invalidUsernamePassword()
      {
      onConsole?.Invoke("SOLNOTEC.SDK.Host: invalidUsernamePassword");

      CPLLCIO.invalidUsernamePassword(eDict, nd);
      }

    protected void invalidToken()
      {
      onConsole?.Invoke("SOLNOTEC.SDK.Host: invalidToken");

      CPLLCIO.invalidToken(eDict, nd);
      }

    protected void invalidURL()
      {
      onConsole?.Invoke("SOLNOTEC.SDK.Host: invalidURL");

      CPLLCIO.invalidURL(eDict, nd);
      }

    #endregion

    //-------------------------------------------------
    // API: Debugging

    private void logConsole(string s)
      {
      // Console output goes to the debug switch's logger.
      dbgswch().Log(s);
      }

    //-------------------------------------------------

    private bool InitializeExtensions()
      {
      // Returns false when Resources or its InitLogger is missing.
      return Resources?.InitLogger?.DebugEnabled ?? false;
      }

    //-------------------------------------------------
    // API: License processing

    private void licenseChanged()
      {
      onConsole?.Invoke($"SOLNOTEC.SDK.Host: licenseChanged() (isLicensed={lickey().isLicensed}, extensionIsLicensed={isLicensed}) called");

      // A repeated report of the same state triggers no callbacks.
      if (isLicensed == lickey().isLicensed)
        return;

      isLicensed = lickey().isLicensed;
      if (isLicensed)
        onIsLicensed();

      else
        onLicenseExpired();

      // Runs after onIsLicensed or onLicenseExpired. Extension's override uses it to enable or
      // disable madvr.
      licenseStateChanged(isLicensed);
      }
    }
  }
