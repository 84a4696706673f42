using System;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Platform.Interfaces
{
	/// <summary>A device paired by a platform, as the platform drives it.</summary>
	public interface IPlatformExtension : IDisposable
	{
		void Update();
		void Link();
		void Trigger(string user);
		void updateDevice(SOLNOTECBaseDevice device);
		void onDebuggingStateChange(bool state);
		void onPlatformDisconnect();
	}

	/// <summary>A paired device that follows the driver's licence.</summary>
	public interface IPlatformDevice
	{
		void onLicenseStateChanged(bool state);
	}
}
