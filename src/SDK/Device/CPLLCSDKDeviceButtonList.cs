/*
 * A list of buttons named "{item} 1" … "{item} n". Each button's value is configured on the host's
 * form as "|"-separated parameters, the first being the label. Configured buttons become host
 * actions and labelled buttons on the host's UI, and a press reaches onButtonPressed(id).
 */
using Crestron.DeviceDrivers.SDK;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;
using SOLNOTEC.SDK.Host;
using System;
using System.Linq;

namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceButtonList : IDisposable
    {
        #region Declarations
        static readonly SOLNOTECStrings strings = new SOLNOTECStrings();

        readonly ICPLLCOwner _owner;
        readonly SOLNOTECListButtonsDevice _device;
        readonly string item;
        readonly int number;
        /// <summary>The button values read by RetrieveAttributes, button 1 first.</summary>
        readonly string[] values;
        /// <summary>What the host's UI shows of the list; made by newList.</summary>
        protected readonly CPLLCSDKExtensionUIButtonList _list;

        public Action<string> onConsole;
        public Action<string, Exception> onException;
        /// <summary>Labels of the "|"-separated values of each button.</summary>
        public string[] Parameters = new string[0];
        /// <summary>Hint for a button's value.</summary>
        public string Example = string.Empty;
        /// <summary>Adds the driver's own items, before the buttons'.</summary>
        public Action addAttributes;
        /// <summary>Gets the id (1 … n) of a pressed button.</summary>
        public Action<int> onButtonPressed;
        #endregion

        public CPLLCSDKDeviceButtonList(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number)
        {
            _owner = owner;
            _device = device;
            this.item = item;
            this.number = number;
            values = Enumerable.Repeat(string.Empty, number).ToArray();
            _list = newList(item, number);
        }

        /// <summary>Makes the UI list; the constructor calls it.</summary>
        protected virtual CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            return new CPLLCSDKExtensionUIButtonList(owner(), culst().coverType, 100, item, number);
        }

        #region Accessors
        public ICPLLCOwner owner() => _owner;
        public SOLNOTECListButtonsDevice dvc() => _device;
        public CPLLCSDKDeviceSettings culst() => _owner.settings;
        public SOLNOTECStrings Strings() => strings;

        string buttonName(int id) => $"{item} {id}";

        string label(int id) => getValues(id)[0].Trim();

        /// <summary>The button's values, split on "|".</summary>
        public string[] getValues(int id) => values[id - 1].Split('|');
        #endregion

        #region Steps
        /// <summary>
        /// Adds the driver's items and one parameters item per button, in step item, then hands
        /// handler to the host's configuration form.
        /// </summary>
        public void establishAttributes(DataDrivenConfigurationController.ApplyHandler handler)
        {
            onConsole?.Invoke($"{dvc().Name}:establishAttributes:{item}[{number}]");
            addAttributes?.Invoke();
            for (int id = 1; id <= number; id++)
                _owner.nd.addParameters(buttonName(id), buttonName(id), Parameters, Example, string.Empty, false, item);
            _owner.establishConfiguration(handler);
        }

        /// <summary>Declares the list on the host's UI.</summary>
        public void establishProperties()
        {
            onConsole?.Invoke($"{dvc().Name}:establishProperties:{item}");
            _list.publishList();
        }

        /// <summary>Lets host commands reach this list.</summary>
        public void Link()
        {
            onConsole?.Invoke($"{dvc().Name}:Link:{item}");
            _owner.link(this);
        }

        /// <summary>Reads each button's value from the configuration.</summary>
        public void RetrieveAttributes()
        {
            onConsole?.Invoke($"{dvc().Name}:RetrieveAttributes:{item}");
            for (int id = 1; id <= number; id++)
                values[id - 1] = _owner.nd.getString(buttonName(id));
        }

        /// <summary>Offers a host action for each button with a label, and none for the others.</summary>
        public void establishActions()
        {
            onConsole?.Invoke($"{dvc().Name}:establishActions:{item}");
            for (int id = 1; id <= number; id++)
                _owner.setAction(buttonName(id), label(id).Length > 0);
        }

        /// <summary>Passes a press on the UI list to onButtonPressed.</summary>
        public void establishEvents()
        {
            onConsole?.Invoke($"{dvc().Name}:establishEvents:{item}");
            _list.onPressed = buttonPressed;
        }

        /// <summary>Gives the UI list the labels and publishes its buttons.</summary>
        public void handleInitialization()
        {
            onConsole?.Invoke($"{dvc().Name}:handleInitialization:{item}");
            for (int id = 1; id <= number; id++)
                _list.setButton(id, label(id));
            _list.publishButtons();
        }

        /// <summary>A UI opened: publishes the list and its buttons.</summary>
        public void updateUIInitialize()
        {
            onConsole?.Invoke($"{dvc().Name}:updateUIInitialize:{item}");
            _list.publishList();
            _list.publishButtons();
        }

        /// <summary>Publishes the buttons again.</summary>
        public void updateUI()
        {
            onConsole?.Invoke($"{dvc().Name}:updateUI:{item}");
            _list.publishButtons();
        }
        #endregion

        #region Events
        /// <summary>A host command: presses the button it names, if it is one of this list's.</summary>
        public void handleCommand(string command)
        {
            for (int id = 1; id <= number; id++)
                if (command == buttonName(id))
                    _list.press(id);
        }

        void buttonPressed(int id)
        {
            onConsole?.Invoke($"{dvc().Name}:buttonPressed:{buttonName(id)}");
            try
            {
                onButtonPressed?.Invoke(id);
            }
            catch (Exception ex)
            {
                onException?.Invoke($"{dvc().Name}:buttonPressed:{ex.Message}", ex);
            }
        }

        /// <summary>Withdraws the list's host actions and stops passing presses on.</summary>
        public void Dispose()
        {
            onConsole?.Invoke($"{dvc().Name}:Dispose:{item}");
            for (int id = 1; id <= number; id++)
                _owner.setAction(buttonName(id), false);
            _list.onPressed = null;
            onButtonPressed = null;
        }
        #endregion
    }
}
