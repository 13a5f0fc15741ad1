/*
 * Links the host driver framework to the madvr object held by the inherited device. The
 * constructor wires the madvr callbacks, builds the video-server entity and registers two saved
 * values before linking. When a configuration applies without errors, this code flushes buffered
 * values, rebuilds the profile choice action from the stored text, and links madvr to the
 * configured host and port. MAC address and profile updates from madvr can arrive at any time, so
 * they are buffered under profilesLock and written to saved storage only once the node is
 * restored. A chosen profile is mapped back to a group and index and sent to madvr.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using SOLNOTEC.Devices;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.EntityModel.AV;
using SOLNOTEC.SDK.EntityModel.Feature;
using SOLNOTEC.SDK.Host;

namespace SOLNOTEC.SDK.MadVR.Envy
{
  public class Extension : CPLLCSDKExtension
  {
    /// <summary>
    /// Prefix used on every console line this class writes.
    /// </summary>
    private const string module = "SOLNOTEC.SDK.MadVR.Envy";

    private CPLLCSDKDeviceVideoServer entity;
    private MadVREnvy device;
    private SOLNOTECMadVR madvr;
    /// <summary>
    /// Holds the profile text last turned into choices. DeviceChanged compares against it to skip
    /// rebuilding the same action, and DeviceActionChanged reads it to map selected text back to
    /// its key. Guarded by profilesChoicesLock.
    /// </summary>
    private string actionProfiles;
    /// <summary>
    /// Pending values from madvr callbacks that are waiting to be stored, where null means nothing
    /// is pending. Guarded by profilesLock and cleared by applySavedNodeINFO.
    /// </summary>
    private string savedMacAddress;
    private string savedProfiles;
    /// <summary>
    /// Host:port signature of the last link. It starts empty, so the first non-empty host always
    /// links.
    /// </summary>
    private string savedINFO = string.Empty;
    private readonly Object profilesLock = new Object();
    private readonly Object profilesChoicesLock = new Object();

    public Extension(DriverControllerCreationArgs args, DriverImplementationResources resources) :
      base(args, resources, ExtensionDeviceInstance(), ExtensionSettings(), module)
    {
      try
      {
        onConsole?.Invoke($"{module}: Extension starting (isTesting={isTesting}");

        // The cast holds because the base constructor received the instance built by
        // ExtensionDeviceInstance.
        device = (MadVREnvy)Device;                                              // We are an extension. Device should be inherited.

        madvr = device.madvr;                                                    // Use inherited device
        // Console output from madvr is only routed while testing; debuggingChanged switches it
        // later.
        madvr.setConsole(isTesting ? toConsole : null);
        madvr.onException = onException;
        madvr.onError = onMadvrError;
        madvr.onInvalidAddress = onMadvrInvalidAddress;
        // All madvr callbacks are set here, before entity.Link and before linkConfigure ever calls
        // madvr.Link.
        madvr.onAdd = DeviceChanged;
        madvr.onUpdate = DeviceUpdated;
        madvr.onMacAddress = MacAddressChanged;
        madvr.onProfiles = ProfilesAndGroupsChanged;

        entity = new CPLLCSDKDeviceVideoServer(this, device);                   // Override base entity
        entity.onConsole = toConsole;
        entity.onException = onException;

        // Registers the saved keys and hands ApplyConfigurationItems to the base before the entity
        // is linked.
        preExtensionHandling();
        
        entity.Link();
        }
      catch (Exception ex)
        { onException($"{module}: Extension startup", ex); }
      }

    public override void Dispose()
    {
      onConsole?.Invoke($"{module}: Extension disposing");

      // madvr and the entity are released before the base, which stops any polling and the license
      // and debug objects.
      madvr?.Dispose();
      entity?.Dispose();

      base.Dispose();
      }

    public override void debuggingChanged(bool on)
    {
      onConsole?.Invoke($"{module}: Debugging has changed to {on}");

      madvr?.setConsole(on ? toConsole : null);
      }
    //-------------------------------------------------

    private static MadVREnvy ExtensionDeviceInstance()
      {
      // Static because it is evaluated as an argument of the base constructor call, before this
      // instance exists.
      MadVREnvy device = new SOLNOTECMadVR().envy;

      device.Name = "Jane Doe";
      device.URL = "jane.doe@vendor.example";

      return device;
      }

    private static CPLLCSDKDeviceSettings ExtensionSettings()
      {
      // These settings mark this class as an extension with no actions, events or enable switch of
      // its own. It uses TCP with a default port but no default host, so linkConfigure does
      // nothing until IP_ADDRESS is configured.
      return new CPLLCSDKDeviceSettings
        {
        isExtension = true,
        licenseKey = "LICENSE_SOLNOTEC-SDK-EXTENSION_MADVR-ENVY_4.0.0",
        isDevice = false,
        hasActions = false,
        hasEvents = false,
        hasEnableDisable = false,
        useSaveState = false,
        promptPolling = false,
        isTcp = true,
        defHost = string.Empty,
        defPort = SOLNOTECMadVR.cPort
        };
      }

    public override void licenseStateChanged(bool state)
    {
      onConsole?.Invoke($"{module}: MadVR licenseStateChanged(state={state}");

      // Gates madvr on the license state; the entity is told as well and refreshed so its state
      // shows the change.
      madvr.enabled = state;
      entity.licenseStateChanged(state);

      entity.Update();
      }

    private void preExtensionHandling()
      {
      onConsole?.Invoke($"{module}: presettings");

      beginExtension(true, true);
      standardPromptsExtension();

      // Both keys start empty. "profiles" is passed to madvr.Link, and "profilesChoices" rebuilds
      // the profile action on every successful apply.
      nd.addSaved("profiles", string.Empty);
      nd.addSaved("profilesChoices", string.Empty);

      endExtension(ApplyConfigurationItems);
      }

    protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
      {
      try
        {
        onConsole?.Invoke($"{module}: applyConfiguration(action={action}, stepId={stepId}");

        // The pre-init step is answered with null before any base processing.
        if (stepId == "ddc-pre-init")
          return null;

        base.ApplyConfigurationItems(action, stepId, values);

        // An empty eDict means no step recorded an error, so the device is only linked with a
        // complete, valid configuration.
        if (eDict.Count == 0)
          {                                                                     // If not in error
          // Flushes any MAC address or profile text buffered before the node was restored.
          applySavedNodeINFO();

          // Rebuilds the choice action from the stored text, so profiles seen in an earlier
          // session are offered before madvr reports them again.
          DeviceChanged(nd.getSaved("profilesChoices", string.Empty) ?? string.Empty);
          linkConfigure();

          RaiseDefinitionChangedEvent();

          entity.Update();

          onEnd();

          onConsole?.Invoke($"{module}: Configuration apply done");
          }
        }

      catch (Exception ex)
        { onException($"{module}: applyConfiguration", ex); }

      // Reached even after an exception, so errors already recorded in eDict are still reported.
      return handleApplyConfigurationItemsReturn();
      }

    private void linkConfigure()
      {
      onConsole?.Invoke($"{module}: linkConfigure");

      string host = (nd.getString("IP_ADDRESS") ?? string.Empty).Trim();
      // The stored long is narrowed to int for madvr.Link.
      int port = (int)nd.getLong("TCP_PORT");

      string s = string.Format("jane.doe@vendor.example: {0}:{1}", host, port);

      // Skips linking when no host is set or when host and port equal the last link. For example,
      // a second apply with the same address returns here and madvr is not relinked.
      if ((host == string.Empty) || (s == savedINFO))
        return;
      savedINFO = s;

      madvr.Link(host, port, nd.getSaved("profiles", string.Empty) ?? string.Empty);
      }

    public override void onUpdate()
      {
      onConsole?.Invoke($"{module}: onUpdate");

      entity.Update();
      }

    private void MacAddressChanged(string macAddress)
      {
      onConsole?.Invoke($"{module}: MacAddressChanged " + macAddress);

      lock (profilesLock)
        { savedMacAddress = macAddress; }

      // If the node is not restored yet, the value stays buffered and is flushed on the next
      // successful configuration apply.
      applySavedNodeINFO();
      }

    private void ProfilesAndGroupsChanged(List<MadVRProfile> profiles)
      {
      onConsole?.Invoke($"{module}: ProfilesAndGroupsChanged(profiles={profiles?.Count ?? 0}");

      string dat = toString(profiles, device.groups);
      // Empty text means no groups were reported, since profiles appear only under a matching
      // group. In that case the stored choices are kept unchanged.
      if (dat == string.Empty)
        return;

      lock (profilesLock)
        { savedProfiles = dat; }

      applySavedNodeINFO();

      // Updates the choice action at once, even when the saved copy must wait for the node to be
      // restored.
      DeviceChanged(dat);
      }

    private void applySavedNodeINFO()
      {
      onConsole?.Invoke($"{module}: applySavedNodeINFO(isRestored={nd.isRestored}");

      // Returning before the swap keeps pending values buffered for a later call.
      if (!nd.isRestored)
        return;

      string macAddress, profilesChoices;

      // Takes and clears both pending values in one lock, so each reported value is stored at most
      // once even when callbacks overlap.
      lock (profilesLock)
        {
        macAddress = savedMacAddress;
        profilesChoices = savedProfiles;

        savedMacAddress = null;
        savedProfiles = null;
        }

      //-------------------------------------------------

      if (macAddress != null)
        if (macAddress != (nd.getSaved("profiles", string.Empty) ?? string.Empty))
          nd.storeSaved("profiles", macAddress, ConfigurationController);

      //-------------------------------------------------

      if (profilesChoices != null)
        if (profilesChoices != (nd.getSaved("profilesChoices", string.Empty) ?? string.Empty))
          nd.storeSaved("profilesChoices", profilesChoices, ConfigurationController);
      }

    /// <summary>
    /// Builds one line per group as group, tab, name, followed by one line per profile in that
    /// group as group, space, index, tab, text. For example, group 3 named Main with profile 1
    /// named Film gives "3\tMain\n3 1\tFilm\n". Profiles whose group is not listed are left out.
    /// </summary>
    private string toString(List<MadVRProfile> profiles, List<MadVRProfileGroup> groups)
      {
      onConsole?.Invoke($"{module}: toString(profiles={profiles?.Count ?? 0}, groups={groups?.Count ?? 0})");

      StringBuilder sb = new StringBuilder();

      foreach (MadVRProfileGroup grp in groups ?? new List<MadVRProfileGroup>())
        {
        sb.Append(grp.group + "\t" + grp.name + "\n");

        foreach (MadVRProfile p in profiles ?? new List<MadVRProfile>())
          if (p.group == grp.group)
            sb.Append(p.group + " " + p.index + "\t" + p.text + "\n");
        }

      return sb.ToString();
      }

    private void DeviceChanged(string dat)
      {
      onConsole?.Invoke($"{module}: DeviceChanged(dat.Length={dat?.Length ?? 0}");

      lock (profilesChoicesLock)
        {
        // An identical string, including null against null, leaves the existing action untouched.
        if (dat == actionProfiles)
          return;
        actionProfiles = dat;

        List<KeyValuePair<string, string>> choices = new List<KeyValuePair<string, string>>();

        // Each line splits at its first tab into a key and a display text; for example, "3
        // 1\tFilm" gives key "3 1" and text "Film". Lines without a tab or starting with one are
        // skipped. Group header lines also become choices.
        foreach (string s in (dat ?? string.Empty).Split('\n'))
          {
          int i = s.IndexOf('\t');
          if (i > 0)
            choices.Add(new KeyValuePair<string, string>(s.Substring(0, i), s.Substring(i + 1)));
          }

        //-------------------------------------------------

        if (choices.Count == 0)
          {
          // With no usable lines, the Profile action is removed instead of being offered empty.
          entity.removeChoiceAction("Profile");
          return;
          }

        // DeviceActionChanged receives the selected value.
        entity.establishChoiceAction("Profile", "Select a Profile", "Profile to activate", choices, DeviceActionChanged);
        }
      }

    private void DeviceActionChanged(string data)
      {
      onConsole?.Invoke($"{module}: DeviceActionChanged " + data);

      string[] tokens;
      string selected = (data ?? string.Empty).Trim();
      int i;
      string choicesText;
      // Copies the choice text under the lock and parses it after release.
      lock (profilesChoicesLock)
        { choicesText = actionProfiles ?? string.Empty; }

      // If the input equals a line's display text, it is replaced by that line's key, so either
      // form is accepted.
      foreach (string s in choicesText.Split('\n'))
        {
        i = s.IndexOf('\t');
        if ((i > 0) && (s.Substring(i + 1) == selected))
          selected = s.Substring(0, i);
        }

      tokens = selected.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

      // Only a two-token key with a numeric second token activates a profile. "3 1" calls
      // activateProfile("3", "1"), while a group header key such as "3" has one token and is only
      // logged.
      if ((tokens.Length == 2) && int.TryParse(tokens[1], out int _))
        {
        madvr.activateProfile(tokens[0], tokens[1]);
        return;
        }

      onConsole?.Invoke($"{module}: DeviceActionChanged(): string {data} does not parse to a valid command string");
      }

    private void onMadvrError(string message)
      {
      onConsole?.Invoke($"{module}: onMadvrError {message}");
      }

    private void onMadvrInvalidAddress()
      {
      onConsole?.Invoke($"{module}: onMadvrInvalidAddress");
      }

    //-------------------------------------------------
    // Device wrapper callbacks

    private void DeviceChanged(SOLNOTECBaseDevice device)
      {
      // Both device wrapper callbacks just refresh the entity.
      entity?.Update();
      }

    private void DeviceUpdated(SOLNOTECBaseDevice device)
      {
      entity?.Update();
      }

    }
  }
