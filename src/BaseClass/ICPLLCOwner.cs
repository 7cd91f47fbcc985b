using Crestron.DeviceDrivers.SDK;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Host;

namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// What a button list needs from the driver that owns it: the configuration items, the
    /// settings, and the host's form, actions and UI.
    /// </summary>
    public interface ICPLLCOwner
    {
        /// <summary>Configuration items and the values the host applied.</summary>
        CPLLCSDKConfigurationItems nd { get; }

        CPLLCSDKDeviceSettings settings { get; }

        /// <summary>Hands the handler of applied steps to the host's configuration form.</summary>
        void establishConfiguration(DataDrivenConfigurationController.ApplyHandler handler);

        /// <summary>Lets host commands reach the list.</summary>
        void link(CPLLCSDKDeviceButtonList list);

        /// <summary>Offers or withdraws a host action.</summary>
        void setAction(string id, bool available);

        /// <summary>Publishes one property of the host's UI.</summary>
        void setUIProperty(string name, DriverEntityValue value);
    }
}
