/*
 * Stand-in for Crestron Home's driver SDK, not the SDK itself: the host's base class of an extension
 * driver. The driver publishes its actions and its UI state here; the host (the example program or
 * a test) reads them, presses actions, switches debugging, opens or refreshes the UI and disposes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Crestron.DeviceDrivers.SDK
{
    public abstract class ExtensionDriver : IDisposable
    {
        readonly HashSet<string> actions = new HashSet<string>();
        readonly Dictionary<string, DriverEntityValue> ui = new Dictionary<string, DriverEntityValue>();

        protected ExtensionDriver(DriverImplementationResources resources)
        {
            Resources = resources;
        }

        public DriverImplementationResources Resources { get; }

        /// <summary>The configuration form the driver has handed to the host.</summary>
        public DataDrivenConfigurationController Configuration { get; protected set; }

        /// <summary>True once the driver reports its configuration finished.</summary>
        public bool IsConfigured { get; protected set; }

        /// <summary>Raised when the driver's definition (its actions) changed.</summary>
        public event EventHandler DefinitionChanged;

        protected void RaiseDefinitionChangedEvent() => DefinitionChanged?.Invoke(this, EventArgs.Empty);

        /// <summary>The actions the host may press.</summary>
        public string[] Actions
        {
            get { lock (actions) return actions.OrderBy(a => a).ToArray(); }
        }

        protected void SetAction(string id, bool available)
        {
            lock (actions)
            {
                if (available) actions.Add(id);
                else actions.Remove(id);
            }
        }

        /// <summary>The UI state the driver publishes: property name to value.</summary>
        public IReadOnlyDictionary<string, DriverEntityValue> UiProperties
        {
            get { lock (ui) return new Dictionary<string, DriverEntityValue>(ui); }
        }

        protected void SetUiProperty(string name, DriverEntityValue value)
        {
            lock (ui) ui[name] = value;
        }

        /// <summary>Host: a press on the touchpanel; false when the driver offers no such action.</summary>
        public bool Press(string id)
        {
            lock (actions)
                if (!actions.Contains(id)) return false;
            OnAction(id);
            return true;
        }

        /// <summary>Host: the debugging switch.</summary>
        public void SwitchDebugging(bool on) => OnDebuggingChanged(on);

        /// <summary>Host: a UI opens; it starts empty and shows what the driver publishes.</summary>
        public void OpenUI()
        {
            lock (ui) ui.Clear();
            OnUIOpened();
        }

        /// <summary>Host: an open UI asks for fresh state.</summary>
        public void RefreshUI() => OnUIRefreshed();

        protected abstract void OnAction(string id);
        protected abstract void OnDebuggingChanged(bool on);
        protected abstract void OnUIOpened();
        protected abstract void OnUIRefreshed();

        /// <summary>Host: the driver is removed; no action can be pressed after this.</summary>
        public virtual void Dispose()
        {
            lock (actions) actions.Clear();
        }
    }
}
