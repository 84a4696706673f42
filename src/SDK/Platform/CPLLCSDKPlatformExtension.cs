/*
 * Base type for platform extensions, plus a factory that builds domain objects by name. The
 * constructor attaches an extension to its owning platform, takes that platform's logic and
 * services, and sends console text and exceptions out through the extension's own events. Dispose
 * stops polling, runs the optional disposeWrapper and then disposes the base, at most once.
 * PlatformPair.CreatePairedObject looks up a type by name and creates it with the owner, the
 * device and a testing flag.
 */
using SOLNOTEC.SDK.Attributes;
using SOLNOTEC.SDK.Definitions;
using SOLNOTEC.SDK;
using SOLNOTEC.SDK.Extension;
using SOLNOTEC.SDK.Interfaces;
using Crestron.DeviceDrivers.SDK.EntityModel;
using System;
using System.Collections.Generic;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Platform.Interfaces;

namespace SOLNOTEC.SDK.Platform
{
	public class CPLLCSDKPlatformExtension : CPLLCSDKExtensionBase, IPlatformDevice, IPlatformExtension, IDisposable
	{
		public event sendString onExtensionConsole;
		public event sendException onExtensionException;

		protected internal Func<bool, IPlatformExtension> remake;
		private CPLLCSDKPlatform _owner;
		internal CPLLCSDKPlatform _getOwner() { return _owner; }
		internal void _setOwner(CPLLCSDKPlatform value) { _owner = value; }

		private DeviceUxCategory _uxCat;
		public DeviceUxCategory UxCategory { get { return _uxCat; } set { _uxCat = value; } }

		private bool _hasApplied;
		public bool hasApplied { get { return _hasApplied; } }
		internal void _setApplied(bool value) { _hasApplied = value; }

		/// <summary>
		/// A null owner fails in the base initializer call, before the try block below can catch
		/// it.
		/// </summary>
		protected CPLLCSDKPlatformExtension(CPLLCSDKPlatform owner, string id) :
			base(owner._getLogic(), owner._getLogicServices(), id)
		{
			try
			{
				_setOwner(owner);
				// Base console output is forwarded to onExtensionConsole; it is dropped when
				// nothing subscribes.
				onConsole = onPlatformExtensionConsole;
				Settings.isExtension = false;
				isLicensed = true;
				isEnabled = true;
			}
			catch (Exception e)
			{
				onException("platform extension creation", e);
			}
		}

		public override void onException(string area, Exception ex)
		{
			// Exceptions with no subscriber are silently discarded.
			if (onExtensionException != null)
				onExtensionException(area, ex);
		}

		// IDisposable overrides

		protected Action disposeWrapper = null;

		int disposed = 0;

		public override void Dispose()
		{
			// This message is written on every call, before the once-only check.
			onConsole?.Invoke("CPLLCSDKPlatformExtension::Dispose() - " + ControllerId);

			// Do not dispose more than once
			if (System.Threading.Interlocked.Exchange(ref disposed, 1) != 0)
				return;

			try
			{
				stopPolling();

				// Subclasses add cleanup here; a failure in it or in stopPolling is reported, and
				// base.Dispose still runs.
				disposeWrapper?.Invoke();
			}
			catch (Exception e)
			{
				onException("extension dispose", e);
			}

			base.Dispose();
		}

		// IPlatformExtension overrides

		public virtual void Update()
		{
			onUpdate();
		}

		public virtual void Link() { }

		public virtual void Trigger(string user) { }

		public virtual void updateDevice(SOLNOTECBaseDevice device)
		{
		}

		public virtual void onDebuggingStateChange(Boolean state)
		{
			isTesting = state;
			Settings.isTesting = state;
		}

		public virtual void onPlatformDisconnect()
		{
			stopPolling();
		}

		// SOLNOTECBaseDevice overrides

		public override object pollingScope { get { return _getOwner(); } }

		// DataDrivenPlugin overrides

		protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, Crestron.DeviceDrivers.EntityModel.Data.DriverEntityValue?> values)
		{
			// The flag is set before the base apply, so it stays true even if that call throws.
			_setApplied(true);
			return base.ApplyConfigurationItems(action, stepId, values);
		}

		// IPlatformDevice overrides

		public void onLicenseStateChanged(Boolean state)
		{
			if (onConsole != null)
				onConsole("\t\tPlatformExtension::onLicenseStateChanged() Data=" + state);

			isLicensed = state;
			if (!isLicensed)
				onLicenseExpired();
			else
				onIsLicensed();
		}

		// internal implementation

		private void onPlatformExtensionConsole(String data)
		{
			if (onExtensionConsole != null)
				onExtensionConsole(data);
		}
	}

	public class PlatformPair
	{
		public string Key { get; set; }
		public string Object { get; set; }

		public PlatformPair(string key, string objectName)
		{
			Key = key;
			Object = objectName;
		}

		public static object CreatePairedObject(string domain, CPLLCSDKPlatform owner, SOLNOTECBaseDevice device, Boolean testing = false)
		{
			string myTypeName = "SOLNOTEC.SDK.Domain." + domain;
			// Without an assembly-qualified name, Type.GetType searches only the calling assembly
			// and mscorlib, so the loop below scans every loaded assembly.
			Type myType = Type.GetType(myTypeName);

			if (myType == null)
			{
				foreach (System.Reflection.Assembly a in AppDomain.CurrentDomain.GetAssemblies())
				{
					myType = a.GetType(myTypeName);
					if (myType != null) break;
				}
			}

			// The type needs a constructor taking (owner, device, testing). For domain "X" the
			// name is "SOLNOTEC.SDK.Domain.X", and null is returned when no such type exists.
			return myType != null ? Activator.CreateInstance(myType, owner, device, testing) : null;
		}
	}
}
