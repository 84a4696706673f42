/*
 * Connects a driver to the host: it logs through the host, validates the installer's configuration
 * items, schedules link retries, and keeps the extensions it has paired, keyed by device ID. The
 * constructor subscribes to the host's debugging and licence events and Dispose unsubscribes;
 * those events, like Dispose, are passed on to a copy of the paired extensions. onUpdate refreshes
 * a paired extension from newer device data or, once that extension is disposed, remakes and
 * re-pairs it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Attributes;
using SOLNOTEC.SDK.Interfaces;
using SOLNOTEC.SDK.Platform.Interfaces;
using SOLNOTEC.Support;

namespace SOLNOTEC.SDK.Platform
{
	/// <summary>
	/// The base of a platform driver: the host creates it, the installer configures it, and it pairs
	/// the devices its cloud finds with the host, one extension each.
	/// </summary>
	public class CPLLCSDKPlatform : ICPLLCLogic, IDisposable
	{
		private readonly DriverControllerCreationArgs args;
		private readonly DriverImplementationResources resources;
		private readonly Dictionary<string, CPLLCAttribute> attributes = new Dictionary<string, CPLLCAttribute>();
		private readonly Dictionary<string, CPLLCSDKPlatformExtension> paired = new Dictionary<string, CPLLCSDKPlatformExtension>();
		private readonly object retryLock = new object();
		private CPLLCIO io;
		private SOLNOTECTimer retry;

		public Action<string> onConsole;
		private readonly SOLNOTECBaseDevice brand;
		public DataDrivenConfigurationController ConfigurationController { get; protected set; }

		/// <summary>Seconds before a link that could not reach the cloud is tried again.</summary>
		public int retrySeconds = 30;

		public CPLLCSDKPlatform(DriverControllerCreationArgs args, DriverImplementationResources resources, SOLNOTECBaseDevice brand, string version, string guid)
		{
			this.args = args;
			this.resources = resources;
			this.brand = brand;
			// onConsole is null while debugging is off, so the onConsole?.Invoke calls log only
			// while debugging, whereas toConsole always logs.
			onConsole = resources.Debugging ? toConsole : null;
			resources.DebuggingChanged += handleDebug;
			resources.LicenseExpired += onLicenseExpired;
			toConsole($"{brand.Name} driver {version} ({guid}) {brand.URL}");
		}

		public void toConsole(string data)
		{
			resources.Log?.Invoke(data);
		}

		public void onException(string area, Exception ex)
		{
			toConsole("Exception in " + area + ": " + ex.Message);
		}

		public void onError(string message)
		{
			toConsole("Error: " + message);
		}

		/// <summary>Turns console output on or off as the host's debugging is, and hands it on.</summary>
		protected virtual void handleDebug()
		{
			// Also refreshes onConsole, which the extensions' console events go through.
			onConsole = resources.Debugging ? toConsole : null;
			foreach (var extension in extensions())
				extension.onDebuggingStateChange(resources.Debugging);
		}

		public void setCPLLCIO(CPLLCIO value) { io = value; }
		public CPLLCIO getCPLLCIO() { return io; }
		public Dictionary<string, CPLLCAttribute> getAttributes() { return attributes; }
		public string getServerDataPath() { return args.DataPath; }

		/// <summary>The devices this platform pairs are appliances.</summary>
		public bool isAppliance() { return true; }

		internal ICPLLCLogic _getLogic() { return this; }
		internal DriverImplementationResources _getLogicServices() { return resources; }

		/// <summary>Takes the submitted values and checks them.</summary>
		protected virtual ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
		{
			onConsole?.Invoke($"CPLLCSDKPlatform::ApplyConfigurationItems() {action} {stepId}");
			// Only a submitted step pushes values into the IO; every action is still validated
			// below.
			if (action == DataDrivenConfigurationController.ApplyConfigurationAction.StepValuesSubmitted)
				io?.apply(values);
			foreach (var a in attributes.Values)
			{
				// Each attribute's error is cleared before its check, so a mark set earlier, for
				// example by invalidUsernamePassword, lasts only until the next apply.
				a.isError = false;
				long number;
				// Numbers are checked inclusively: with minimum 1 and maximum 65535, "65535"
				// passes while "0" or "abc" is marked.
				if (a.required && a.value.Trim().Length == 0)
					markError(a.id, a.label + " is required");
				else if (a.isNumber && (!long.TryParse(a.value, out number) || number < a.minimum || number > a.maximum))
					markError(a.id, $"{a.label} must be from {a.minimum} to {a.maximum}");
			}
			return handleApplyConfigurationItemsReturn();
		}

		/// <summary>The items in error, each with its message.</summary>
		public ConfigurationItemErrors getValidationErrors()
		{
			var errors = new ConfigurationItemErrors();
			foreach (var a in attributes.Values.Where(a => a.isError))
				errors[a.id] = a.error;
			return errors;
		}

		public ConfigurationItemErrors handleApplyConfigurationItemsReturn()
		{
			var errors = getValidationErrors();
			foreach (var e in errors)
				toConsole($"Configuration error on {e.Key}: {e.Value}");
			return errors;
		}

		public void invalidUsernamePassword()
		{
			// Without an IO no key is marked.
			foreach (var key in io?.errorKeys ?? new List<string>())
				markError(key, "Invalid username or password");
		}

		public void invalidOption(string key, string message)
		{
			markError(key, message);
		}

		private void markError(string key, string message)
		{
			CPLLCAttribute a;
			// A key with no attribute is ignored.
			if (!attributes.TryGetValue(key, out a))
				return;
			a.isError = true;
			a.error = message;
		}

		/// <summary>Tries the link again later.</summary>
		public void linkAgain(Action link)
		{
			toConsole($"Link failed, trying again in {retrySeconds} seconds");
			lock (retryLock)
			{
				// Only one retry is pending at a time: a newer call replaces the older timer, and
				// the timer fires once, after retrySeconds.
				retry?.Dispose();
				retry = new SOLNOTECTimer(link, retrySeconds, false, false);
			}
		}

		/// <summary>Ends linking: a pending retry is cancelled.</summary>
		public void linkDone()
		{
			lock (retryLock)
			{
				retry?.Dispose();
				retry = null;
			}
		}

		/// <summary>Reports what the platform has paired so far.</summary>
		public void onEnd()
		{
			// Counted under the same lock the other pairing methods take.
			lock (paired)
				toConsole($"{brand.Name}: {paired.Count} device(s) paired");
		}

		public bool filterPairedDevice(SOLNOTECBaseDevice device)
		{
			lock (paired)
				return paired.ContainsKey(device.ID);
		}

		/// <summary>Hands the paired extension of a device to the host.</summary>
		public void establishPairedDevice(CPLLCSDKPlatformExtension extension, SOLNOTECBaseDevice device, DeviceUxCategory category)
		{
			lock (paired)
				paired[device.ID] = extension;
			extension.onExtensionConsole += data => onConsole?.Invoke(data);
			extension.onExtensionException += onException;
			// The current debugging state is handed over before the extension is attached.
			extension.onDebuggingStateChange(resources.Debugging);
			extension.attach(new PairedDevice(device.ID, category));
		}

		/// <summary>Called when a paired extension was made again for its device.</summary>
		protected virtual void onPairedAgain(IPlatformExtension old, IPlatformExtension fresh, SOLNOTECBaseDevice device)
		{
		}

		/// <summary>Refreshes the paired extension of a device; one the host removed is made again.</summary>
		public void onUpdate(SOLNOTECBaseDevice device)
		{
			CPLLCSDKPlatformExtension extension;
			lock (paired)
				paired.TryGetValue(device.ID, out extension);
			// Devices never paired are ignored.
			if (extension == null)
				return;
			if (extension.isDisposed && extension.remake != null)
			{
				// The remake gets the host's current debugging state; a result that is not a
				// platform extension leaves the disposed one stored.
				var fresh = extension.remake(resources.Debugging) as CPLLCSDKPlatformExtension;
				if (fresh == null)
					return;
				// Re-pairing stores the fresh extension under the same ID, so later updates reach
				// it.
				establishPairedDevice(fresh, device, fresh.UxCategory);
				onPairedAgain(extension, fresh, device);
				return;
			}
			// Update runs only after the newer device data has been swapped in.
			extension.updateDevice(device);
			extension.Update();
		}

		private void onLicenseExpired()
		{
			// Every paired extension is told the licence is no longer valid.
			foreach (var extension in extensions())
				extension.onLicenseStateChanged(false);
		}

		private List<CPLLCSDKPlatformExtension> extensions()
		{
			// A copy lets callers loop over the extensions without holding the lock.
			lock (paired)
				return paired.Values.ToList();
		}

		public virtual void Dispose()
		{
			// Cancelling the retry first keeps a pending link from firing during teardown.
			linkDone();
			resources.DebuggingChanged -= handleDebug;
			resources.LicenseExpired -= onLicenseExpired;
			foreach (var extension in extensions())
			{
				// Each extension is told of the disconnect before it is disposed.
				extension.onPlatformDisconnect();
				extension.Dispose();
			}
			lock (paired)
				paired.Clear();
		}
	}
}
