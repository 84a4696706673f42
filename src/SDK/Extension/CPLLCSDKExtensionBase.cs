using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.SDK.Definitions;
using SOLNOTEC.SDK.Interfaces;
using SOLNOTEC.Support;

namespace SOLNOTEC.SDK.Extension
{
	/// <summary>
	/// The base of an extension: a device the driver shows the host. It publishes the extension's
	/// values to the host device it is attached to and hands the host's actions back, refused while
	/// the extension is unlicensed or disabled.
	/// </summary>
	public class CPLLCSDKExtensionBase : IDisposable
	{
		private readonly ICPLLCLogic logic;
		private readonly DriverImplementationResources services;
		private PairedDevice hostDevice;

		public Action<string> onConsole;
		public CPLLCSDKSettings Settings { get; } = new CPLLCSDKSettings();
		public string ControllerId { get; }
		public bool isLicensed { get; set; }
		public bool isEnabled { get; set; }
		public bool isTesting { get; set; }
		public bool isDisposed { get; private set; }

		/// <summary>The scope whose poll queue this extension's polls share (SOLNOTECPolling.ambient).</summary>
		public virtual object pollingScope { get { return this; } }

		public CPLLCSDKExtensionBase(ICPLLCLogic logic, DriverImplementationResources logicServices, string id)
		{
			this.logic = logic;
			services = logicServices;
			ControllerId = id;
		}

		public virtual void onException(string area, Exception ex)
		{
			logic?.onException(area, ex);
		}

		public virtual void Dispose()
		{
			isDisposed = true;
			var device = hostDevice;
			hostDevice = null;
			if (device != null)
			{
				device.Act = null;
				device.Removed -= onRemoved;
			}
		}

		/// <summary>Ends the polls queued for this extension's own scope.</summary>
		public void stopPolling()
		{
			SOLNOTECPolling.release(this);
		}

		/// <summary>Attaches the extension to the host's device and hands it to the host.</summary>
		internal void attach(PairedDevice device)
		{
			hostDevice = device;
			device.Act = act;
			device.Removed += onRemoved;
			onUpdate();
			services?.Pair(device);
		}

		/// <summary>Publishes the extension's values to the host.</summary>
		public void onUpdate()
		{
			try
			{
				hostDevice?.Publish(values());
			}
			catch (Exception e)
			{
				onException("extension update", e);
			}
		}

		/// <summary>Raises an alert on the host's device.</summary>
		protected void raiseAlert(string message)
		{
			hostDevice?.Alert(message);
		}

		/// <summary>The values the host shows; an extension adds its own.</summary>
		protected virtual Dictionary<string, DriverEntityValue?> values()
		{
			return new Dictionary<string, DriverEntityValue?> { ["licensed"] = isLicensed, ["enabled"] = isEnabled };
		}

		/// <summary>Carries out one of the host's actions; answers why it refused, or null.</summary>
		protected virtual string onAction(string action, DriverEntityValue? value)
		{
			return "unknown action " + action;
		}

		protected virtual ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
		{
			return new ConfigurationItemErrors();
		}

		protected void onLicenseExpired()
		{
			onConsole?.Invoke("CPLLCSDKExtensionBase::onLicenseExpired() " + ControllerId);
			onUpdate();
		}

		protected void onIsLicensed()
		{
			onConsole?.Invoke("CPLLCSDKExtensionBase::onIsLicensed() " + ControllerId);
			onUpdate();
		}

		private string act(string action, DriverEntityValue? value)
		{
			onConsole?.Invoke("CPLLCSDKExtensionBase::act() " + action + " " + value);
			if (!isLicensed)
				return "the driver's licence has expired";
			if (!isEnabled)
				return "the device is disabled";
			try
			{
				var refused = onAction(action, value);
				onUpdate();
				return refused;
			}
			catch (Exception e)
			{
				onException("extension action " + action, e);
				return e.Message;
			}
		}

		private void onRemoved(PairedDevice device)
		{
			Dispose();
		}
	}
}
