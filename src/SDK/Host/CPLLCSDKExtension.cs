/*
 * Ties a driver built on the base library to the host: keeps the device, its settings and its
 * configuration items, adds the server items the settings ask for, turns notes into the host's
 * ConfigurationItemErrors, writes to the host's console and error log, and passes the host's
 * commands, debugging switch and UI calls on to the driver and its linked button lists.
 */
using Crestron.DeviceDrivers.SDK;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using System;
using System.Collections.Generic;

namespace SOLNOTEC.SDK.Host
{
    public abstract class CPLLCSDKExtension : ExtensionDriver, ICPLLCOwner
    {
        #region Declarations
        readonly List<CPLLCSDKDeviceButtonList> lists = new List<CPLLCSDKDeviceButtonList>();

        /// <summary>The driver's trace; goes to the host's console.</summary>
        public Action<string> onConsole;
        /// <summary>Notes of the step being applied: item name to message.</summary>
        protected readonly Dictionary<string, string> eDict = new Dictionary<string, string>();

        public string Name { get; }
        public object Device { get; }
        public CPLLCSDKDeviceSettings settings { get; }
        public CPLLCSDKConfigurationItems nd { get; } = new CPLLCSDKConfigurationItems();
        /// <summary>The host's debugging switch when the driver was created.</summary>
        public bool isTesting { get; }
        #endregion

        protected CPLLCSDKExtension(DriverControllerCreationArgs args, DriverImplementationResources resources,
            object device, CPLLCSDKDeviceSettings settings, string name) : base(resources)
        {
            Device = device;
            this.settings = settings;
            Name = name;
            isTesting = args.Debugging;
            onConsole = toConsole;

            if (settings.isTcp)
            {
                nd.addString("SMTP Server", "SMTP Server", "System", settings.defHost, true, false);
                nd.addLong("SMTP Port", "SMTP Port", "System", settings.defPort, true);
            }
            if (settings.hasLogin)
            {
                nd.addString("SMTP Username", "SMTP Username", "System", settings.defUsername, settings.loginRequired, false);
                nd.addString("SMTP Password", "SMTP Password", "System", settings.defPassword, settings.loginRequired, true);
            }
        }

        #region Host
        public void toConsole(string text) => Resources.Console.Write(text);

        public void onErrorLog(string text) => Resources.ErrorLog.Write(text);

        public void onException(string text, Exception ex) => Resources.ErrorLog.Write($"{text}: {ex}");

        public abstract void debuggingChanged(bool on);
        /// <summary>A UI opens.</summary>
        public abstract void onInitialize();
        /// <summary>An open UI asks for fresh state.</summary>
        public abstract void onUpdate();

        protected override void OnDebuggingChanged(bool on) => debuggingChanged(on);
        protected override void OnUIOpened() => onInitialize();
        protected override void OnUIRefreshed() => onUpdate();

        /// <summary>A host command reaches each linked button list.</summary>
        protected override void OnAction(string id)
        {
            onConsole?.Invoke($"{Name}:OnAction:{id}");
            CPLLCSDKDeviceButtonList[] linked;
            lock (lists) linked = lists.ToArray();
            foreach (CPLLCSDKDeviceButtonList list in linked)
                list.handleCommand(id);
        }

        public override void Dispose()
        {
            onConsole?.Invoke($"{Name}:CPLLCSDKExtension.Dispose");
            lock (lists) lists.Clear();
            base.Dispose();
        }
        #endregion

        #region Configuration
        /// <summary>
        /// Clears the notes and keeps the values; a driver adds its notes to eDict after this.
        /// </summary>
        protected virtual ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId,
            IDictionary<string, DriverEntityValue?> values)
        {
            onConsole?.Invoke($"{Name}:CPLLCSDKExtension.ApplyConfigurationItems:{action}:{stepId}");
            eDict.Clear();
            foreach (var pair in values)
                nd.setValue(pair.Key, pair.Value?.Value);
            return handleApplyConfigurationItemsReturn();
        }

        /// <summary>The notes for the host, or null when there are none.</summary>
        protected ConfigurationItemErrors handleApplyConfigurationItemsReturn()
        {
            return eDict.Count == 0 ? null : new ConfigurationItemErrors(eDict);
        }

        /// <summary>Notes the login items when the server refused them.</summary>
        protected void invalidUsernamePassword()
        {
            const string message = "The server refused this username and password...";
            eDict["SMTP Username"] = message;
            eDict["SMTP Password"] = message;
        }

        /// <summary>Configuration finished: the host sees the driver as ready.</summary>
        protected void onEnd()
        {
            onConsole?.Invoke($"{Name}:onEnd");
            IsConfigured = true;
        }
        #endregion

        #region ICPLLCOwner
        public void establishConfiguration(DataDrivenConfigurationController.ApplyHandler handler)
            => Configuration = new DataDrivenConfigurationController(handler, nd.items);

        public void link(CPLLCSDKDeviceButtonList list)
        {
            lock (lists)
                if (!lists.Contains(list))
                    lists.Add(list);
        }

        public void setAction(string id, bool available) => SetAction(id, available);

        public void setUIProperty(string name, DriverEntityValue value) => SetUiProperty(name, value);
        #endregion
    }
}
