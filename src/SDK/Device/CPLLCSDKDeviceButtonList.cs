/*
 * Pairs an owner with a list-buttons device and builds that device's button list for one item as
 * it is constructed. Subclasses reach the owner and the device through the protected getters and
 * can replace the list by overriding newList.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;
using System;

namespace SOLNOTEC.SDK.Device {
    /// <summary>
    /// A device's list of buttons for one item; the list itself is made by newList.
    /// </summary>
    public class CPLLCSDKDeviceButtonList {
        private readonly ICPLLCOwner owner;
        private readonly SOLNOTECListButtonsDevice device;
        protected CPLLCSDKExtensionUIButtonList _list;
        public Action<string> onConsole;

        public CPLLCSDKDeviceButtonList(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number) {
            this.owner = owner;
            this.device = device;
            // newList is virtual and called from the constructor, so an override runs before the
            // derived class's constructor body and cannot rely on fields that body sets.
            _list = newList(item, number);
        }

        protected virtual CPLLCSDKExtensionUIButtonList newList(string item, int number) {
            // The default list takes the owner's coverType and the item and number given to the
            // constructor.
            return new CPLLCSDKExtensionUIButtonList(getOwner(), getOwner().coverType, 100, item, number);
        }

        protected SOLNOTECListButtonsDevice getDevice() { return device; }

        protected ICPLLCOwner getOwner() { return owner; }
    }
}
