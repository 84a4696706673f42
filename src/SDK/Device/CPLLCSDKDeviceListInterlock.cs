/*
 * Builds the button-list device's list as a CPLLCSDKExtensionUIListInterlock and forwards Current
 * and setMode to it, doing nothing extra when the list is another type.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;
using System.Runtime.CompilerServices;

namespace SOLNOTEC.SDK.Device {
    public class CPLLCSDKDeviceListInterlock : CPLLCSDKDeviceButtonList {
        public CPLLCSDKDeviceListInterlock(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number = 10) : base(owner, device, item, number) { }
        protected override CPLLCSDKExtensionUIButtonList newList(string item, int number) {
            this.onConsole?.Invoke($"make new SDK list: {getDevice().Name}, {item}, {number}");
            return new CPLLCSDKExtensionUIListInterlock(getOwner(), getOwner().coverType, 100, item, number);
        }
        /// <summary>
        /// Yields an empty string rather than null when _list is null or not the interlock list.
        /// </summary>
        public string Current => (_list as CPLLCSDKExtensionUIListInterlock)?.Current ?? string.Empty;
        public void setMode(string mode) {
            // The mode is logged even when the cast below fails and nothing is applied.
            this.onConsole?.Invoke($"{getDevice().Name}.SetMode({mode}");
            (_list as CPLLCSDKExtensionUIListInterlock)?.setMode(mode);
        }
    }
}
