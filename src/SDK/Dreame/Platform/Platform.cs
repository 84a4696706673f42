/*
 * Connects a Crestron driver platform to a vacuum cloud service: it defines the setup fields, logs
 * in with them and exposes each vacuum the cloud reports as a paired appliance. The constructor
 * first builds the configuration fields and then wires the cloud engine's callbacks. Submitting
 * the configuration calls onLink, which runs the cloud login under a lock and either finishes,
 * flags the account, or hands onRepeatLink to linkAgain for a later attempt. Cloud callbacks then
 * add devices, pass on updates and alerts, and save new tokens. A shared dictionary keyed by
 * device ID lets alerts find their paired appliance.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using SOLNOTEC.License;
using SOLNOTEC.SDK.Platform;
using SOLNOTEC.SDK.Platform.Interfaces;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace SOLNOTEC.SDK.Dreame.Platform
{
    // ------------------------------------------------------------------
    /// <summary>Crestron SIMPL+ Pro SDK platform extension.</summary>
    // ------------------------------------------------------------------
    public class Platform : CPLLCSDKPlatform
    {
        // -------------------------------- Constants
        static private readonly string[] regions = { "Americas", "Europe", "China Mainland", "Russia", "Singapore" };
        /// <summary>
        /// Static brand descriptor given to the base constructor; onPlatformArgs reuses its URL for
        /// addLM.
        /// </summary>
        static private SOLNOTECBaseDevice brand_object = new SOLNOTECBaseDevice
        {
            Name = "Dreame",
            URL = @"https://vacuum-brand.example"
        };
        
        /// <summary>
        /// Serializes onLink, so a first login and a scheduled retry never call cloud.Link at the
        /// same time.
        /// </summary>
        private readonly object callbackLock = new object();
        private readonly SOLNOTECDreame cloud = new SOLNOTECDreame();     // Cloud data I/O engine
        /// <summary>
        /// Paired appliances keyed by device ID; locked on every access because onAdd,
        /// onPairedAgain and onAlert all read or write it.
        /// </summary>
        private readonly Dictionary<string, CPLLCSDKPairedAppliance> Devices = new Dictionary<string, CPLLCSDKPairedAppliance>(); // All managed devices
        /// <summary>
        /// Set after a first link that leaves no validation errors; while true, resubmitting the
        /// form skips relinking unless an attribute is in error.
        /// </summary>
        private bool initialized;
        // -------------------------------- Locals
        private volatile int loginThread = 0;
        /// <summary>
        /// Checked inside onLink so a login that finishes during shutdown neither schedules a retry
        /// nor reports devices.
        /// </summary>
        private volatile bool disposing = false;
        // ------------------------------------------------------------------
        /// <summary>Constructor.</summary>
        // ------------------------------------------------------------------
        public Platform(DriverControllerCreationArgs args, DriverImplementationResources resources)
       : base(args, resources, brand_object, CPLLCSDKAssemblyInfo.ASSEMBLYVERSION, CPLLCSDKAssemblyInfo.ASSEMBLYGUID)
        {
            try
            {
                // Arguments must be built first: onPlatformArgs creates the CPLLCIO object and the
                // configuration controller that the callbacks later use.
                onPlatformArgs();
                onPlatformLoaded();
            }
            catch (Exception ex) { onException("SOLNOTEC.SDK.Dreame.Platform.Platform()", ex); }
        }
        // ------------------------------------------------------------------
        /// <summary>Called when the platform shuts down.</summary>
        // ------------------------------------------------------------------
        public override void Dispose()
        {
            onConsole?.Invoke("SOLNOTEC.SDK.Dreame.Platform.Dispose()");
            // Set before the cloud engine is disposed, so an onLink whose Link call fails because
            // of the disposal returns early instead of scheduling another retry.
            disposing = true;
            cloud.Dispose();
            base.Dispose();
        }
        // ------------------------------------------------------------------
        /// <summary>Hands the console to the cloud engine when debugging changes.</summary>
        // ------------------------------------------------------------------
        protected override void handleDebug()
        {
            onConsole?.Invoke("SOLNOTEC.SDK.Dreame.Platform.handleDebug()");

            base.handleDebug();

            // Passes the console again after the base call, so the cloud engine logs through the
            // current delegate.
            cloud.setConsole(onConsole);
        }
        // ------------------------------------------------------------------
        /// <summary>Define any platform arguments.</summary>
        // ------------------------------------------------------------------
        private void onPlatformArgs()
        {
            onConsole?.Invoke("SOLNOTEC.SDK.Dreame.Platform.onPlatformArgs()");

            setCPLLCIO(new CPLLCIO(getAttributes(), getServerDataPath()));

            // Console output from the I/O helper is connected only when running as an appliance.
            if (isAppliance())
                getCPLLCIO().onConsole = toConsole;

            getCPLLCIO().onException = onException;

            getCPLLCIO().addStep("hide_configuration");
            getCPLLCIO().addLM(brand_object.URL);
            getCPLLCIO().addString("username", "Username", "Email address with which you are link to your server", string.Empty, false, false);
            getCPLLCIO().addString("password", "Password", "Link login password - Case sensitive", string.Empty, false, true);
            getCPLLCIO().addList("region", "Region", "Select the region the device is linked to", regions[0], regions, true);
            getCPLLCIO().addPolling(60, 30, 3600, true, "Polling interval", "Time in secs to check for device updates");
            getCPLLCIO().errorsOn("retainer", "username", "password");
            // The server address override field exists only in development builds; onLink checks
            // for the same attribute before reading it.
            if (SOLNOTECLicenseFiles.isDevelopment())
                getCPLLCIO().addString("address", "Server Address", "Override default Dream cloud server address", string.Empty, false, false);
            // Saved value, not shown to the user; onToken writes it and onLink sends it back to
            // cloud.Link.
            getCPLLCIO().addSaved("token", string.Empty);

            CPLLCIO.fillIn(getCPLLCIO().Args.Definition.Items);

            // The controller calls ApplyConfigurationItems whenever a step is submitted or undone.
            ConfigurationController = new DelegateDataDrivenConfigurationController(getCPLLCIO().Args, ApplyConfigurationItems);
            getCPLLCIO().ConfigurationController = ConfigurationController;
        }
        // ------------------------------------------------------------------
        /// <summary>Define any I/O data engine actions.</summary>
        // ------------------------------------------------------------------
        private void onPlatformLoaded()
        {
            onConsole?.Invoke("SOLNOTEC.SDK.Dreame.Platform.onPlatformLoaded()");
            cloud.onException = onException;
            cloud.onError = onError;
            cloud.onInvalidLogin = onInvalidLogin;
            cloud.onToken = onToken;
            cloud.onAdd = onAdd;
            cloud.onUpdate = onCloudUpdate;
            cloud.onAlert = onAlert;
            cloud.setConsole(onConsole);
        }
        // ------------------------------------------------------------------
        /// <summary>Handle invalid linking attempt.</summary>
        // ------------------------------------------------------------------
        private void onInvalidLogin()
        {
            var threadId = Thread.CurrentThread.ManagedThreadId;
            onConsole?.Invoke($"SOLNOTEC.SDK.Dreame.Platform.onInvalidLogin() MessageTimerID:{CPLLCSDKAssemblyInfo.ASSEMBLYVERSION} ThreadID:{threadId} LinkingID:{loginThread}");
            // invalidUsernamePassword is used only when the report comes from inside a first login
            // on this same thread. A retry sets loginThread to 0, and managed thread IDs are
            // positive, so a retry's invalid login goes to onError.
            if (threadId == loginThread)
                invalidUsernamePassword();
            else
                onError("Somehow failed linking!");
        }
        // ------------------------------------------------------------------
        /// <summary>Handle token change request.</summary>
        // ------------------------------------------------------------------
        private void onToken(string token)
        {
            onConsole?.Invoke("SOLNOTEC.SDK.Dreame.Platform.onToken()");
            try
            {
                // Stores the token as saved data so the next Link call can reuse it instead of
                // only the password.
                getCPLLCIO().storeSaved("token", token, ConfigurationController);
            }
            catch (Exception ex) { onException("SOLNOTEC.SDK.Dreame.Platform.onToken()", ex); }
        }
        // ------------------------------------------------------------------
        /// <summary>Apply options and link.</summary>
        // ------------------------------------------------------------------
        protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            onConsole?.Invoke($"SOLNOTEC.SDK.Dreame.Platform.ApplyConfigurationItems() ProgramID:{CPLLCSDKAssemblyInfo.ASSEMBLYVERSION} {action} {stepId}");
            try
            {
                // The error step gets no further processing and a null result.
                if (stepId == "error_step")
                    return null;
                base.ApplyConfigurationItems(action, stepId, values);

                // A link is tried only when values are submitted, or the hide_configuration step
                // is undone, and the base pass left no validation errors.
                if ((action == DataDrivenConfigurationController.ApplyConfigurationAction.StepValuesSubmitted || (action == DataDrivenConfigurationController.ApplyConfigurationAction.StepUndo && stepId == "hide_configuration")) && getValidationErrors().Count == 0)
                {
                    if (!initialized || getIsOptionErrorPresent())
                    {
                        // allowRetry true marks this as a user-driven login, so a bad password is
                        // reported against the form fields.
                        onLink(true);
                        // If the link added validation errors, for example an account with no
                        // devices, initialized stays false and the next submission links again.
                        initialized = getValidationErrors().Count == 0;
                    }
                }
            }
            catch (Exception ex) { onException("SOLNOTEC.SDK.Dreame.Platform.ApplyConfigurationItems()", ex); }
            return handleApplyConfigurationItemsReturn();
        }
        private bool getIsOptionErrorPresent()
        {
            onConsole?.Invoke("SOLNOTEC.SDK.Dreame.Platform.getIsOptionErrorPresent()");
            // True if any configuration attribute is flagged as in error, which forces a relink
            // even after initialization.
            return getAttributes().Values.Any(a => a.isError);
        }
        // ------------------------------------------------------------------
        /// <summary>Linking.</summary>
        // ------------------------------------------------------------------
        private void onLink(bool allowRetry)
        {
            onConsole?.Invoke($"SOLNOTEC.SDK.Dreame.Platform.onLink() {CPLLCSDKAssemblyInfo.ASSEMBLYVERSION} Retry:{allowRetry}");
            try
            {
                lock (callbackLock)
                {
                    if (disposing)
                        return;
                    var uname = (getCPLLCIO().getString("username") ?? string.Empty).Trim();
                    // Records the thread only for user-driven logins, so onInvalidLogin can tell
                    // them apart from retries.
                    loginThread = allowRetry ? Thread.CurrentThread.ManagedThreadId : 0;
                    bool result;
                    try
                    {
                        cloud.cloudAddress = SOLNOTECLicenseFiles.isDevelopment() && getAttributes().ContainsKey("address") ? (getCPLLCIO().getString("address") ?? string.Empty).Trim() : string.Empty;
                        cloud.mqttAddress = cloud.cloudAddress.Length > 0 ? new Uri(cloud.cloudAddress).Host + ":8884" : string.Empty;
                        cloud.pollingSeconds = getCPLLCIO().getPollingSeconds(null);
                        result = cloud.Link(uname, getCPLLCIO().getString("password") ?? string.Empty, onRegion(), getCPLLCIO().getSaved("token", string.Empty) ?? string.Empty);
                    }
                    finally
                    {
                        // Cleared in finally so a later callback on this thread is not taken as
                        // part of this login, even if Link throws.
                        loginThread = 0;
                    }
                    if (!result)
                    {
                        if (disposing)
                            return;
                        // A refusal ends the attempt without a retry. A retry that is refused
                        // resets initialized, so the next configuration change tries the login
                        // again.
                        if (cloud.wasRefused)
                        {
                            linkDone();
                            if (!allowRetry)
                                initialized = false;        // Retry on the next value change
                        }
                        else 
                            linkAgain(onRepeatLink);
                        // Every failure path returns inside the lock, so onEnd runs only after a
                        // successful link.
                        return;
                    }
                    if (allowRetry && cloud.Devices.Count == 0)
                        invalidOption("username", "Devices not detected for account!"); 
                    linkDone();
                }
                onEnd();
            }
            catch (Exception ex) { onException("SOLNOTEC.SDK.Dreame.Platform.onLink()", ex); }
        }
        private string onRegion()
        {
            // For example, "Europe" gives index 1 and DreameCloud.regions[1]; an empty or unknown
            // name falls back to "center".
            var index = Array.IndexOf(regions, getCPLLCIO().getString("region") ?? string.Empty);
            if (index < 0)
                return "center";
            return DreameCloud.regions[index];
        }
        // ------------------------------------------------------------------
        /// <summary>Ask for retry.</summary>
        // ------------------------------------------------------------------
        private void onRepeatLink()
        {
            onConsole?.Invoke("SOLNOTEC.SDK.Dreame.Platform.onRepeatLink()");
            onLink(false);
        }
        // ------------------------------------------------------------------
        /// <summary>Handle device addition request.</summary>
        // ------------------------------------------------------------------
        private void onAdd(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke("SOLNOTEC.SDK.Dreame.Platform.onAdd() ID:" + device.ID + " Name: " + device.Name);
            try
            {
                var vacuum = device as DreameVacuum;
                // Devices that are not vacuums, and devices rejected by filterPairedDevice, are
                // ignored.
                if (vacuum == null || filterPairedDevice(device))
                    return;
                var paired = new CPLLCSDKPairedAppliance(this, vacuum, isAppliance(), null);
                // Indexer assignment replaces any earlier appliance with the same ID, so a
                // duplicate add keeps only the newest.
                lock (Devices)
                    Devices[device.ID] = paired;
                establishPairedDevice(paired, device, paired.UxCategory);
                onEnd();
            }
            catch (Exception ex) { onException("SOLNOTEC.SDK.Dreame.Platform.onAdd()", ex); }
        }
        // ------------------------------------------------------------------
        /// <summary>Handle bridged device addition.</summary>
        // ------------------------------------------------------------------
        protected override void onPairedAgain(IPlatformExtension old, IPlatformExtension fresh, SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke("SOLNOTEC.SDK.Dreame.Platform.onPairedAgain() " + device?.ID);
            // Only a fresh extension that is a paired appliance replaces the stored entry;
            // otherwise the old mapping stays.
            var paired = fresh as CPLLCSDKPairedAppliance;
            if (device == null || paired == null)
                return;
            lock (Devices)
                Devices[device.ID] = paired;
        }
        // ------------------------------------------------------------------
        /// <summary>Handle device update.</summary>
        // ------------------------------------------------------------------
        private void onCloudUpdate(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke("SOLNOTEC.SDK.Dreame.Platform.onUpdate() " + device.ID);
            try
            {
                // Passes the update to the base onUpdate; exceptions are logged here so they do
                // not reach the cloud engine.
                onUpdate(device);
            }
            catch (Exception ex) { onException("SOLNOTEC.SDK.Dreame.Platform.onUpdate()", ex); }
        }
        // ------------------------------------------------------------------
        /// <summary>Receive device alert.</summary>
        // ------------------------------------------------------------------
        private void onAlert(DreameVacuum device, string message)
        {
            onConsole?.Invoke("SOLNOTEC.SDK.Dreame.Platform.onAlert() ID:" + device.ID + " Alert:" + message);
            try
            {
                CPLLCSDKPairedAppliance paired;

                lock (Devices)
                    Devices.TryGetValue(device.ID, out paired);
                // Alerts for IDs with no paired appliance are dropped without error.
                paired?.alert(message);
            }
            catch (Exception ex) { onException("SOLNOTEC.SDK.Dreame.Platform.onAlert()", ex); }
        }
    }
}
