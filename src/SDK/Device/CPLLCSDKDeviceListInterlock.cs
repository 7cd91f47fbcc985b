/*
 * Makes the button-list device build an interlock list through the overridden newList factory,
 * which the base constructor is expected to call. Current and setMode reach that list by casting
 * _list, so they return an empty string or do nothing when the list is of another type.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Extension;
using System;
using System.Collections.Generic;
using static SOLNOTEC.SDK.Device.CPLLCSDKDeviceButtonList;

namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceListInterlock : CPLLCSDKDeviceButtonList
    {
        public CPLLCSDKDeviceListInterlock(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number = 10) : base(owner, device, item, number) {}

        protected override CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            onConsole?.Invoke(String.Format(Strings().JPL("2771 Creating Interlock Button List ({0}) for item ({1}[{2}])"), dvc().Name, item, number));
            // Passes the cover type from culst(), a fixed 100, and the caller's item and count.
            return new CPLLCSDKExtensionUIListInterlock(owner(), culst().coverType, 100, item, number);
        }
        public string Current
        {
            get => (_list as CPLLCSDKExtensionUIListInterlock)?.Current ?? String.Empty;
        }
        public void setMode(string mode)
        {
            // The log line is written before the cast, so it appears even when no interlock list
            // receives the mode.
            onConsole?.Invoke(Strings().JPL("8136 Button List (") + dvc().Name + Strings().JPL("7520There is no analog or boolean value tracker with the name7520") + mode);
            (_list as CPLLCSDKExtensionUIListInterlock)?.setMode(mode);
        }
    }
}
