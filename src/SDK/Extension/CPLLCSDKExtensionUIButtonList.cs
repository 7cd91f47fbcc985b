/*
 * What the host's UI shows of a button list: the list's cover and size, and each button's label
 * and whether it is shown, published as "{item}.Cover", "{item}.Size", "{item} n.Label" and
 * "{item} n.Visible".
 */
using Crestron.DeviceDrivers.SDK;
using SOLNOTEC.BaseClass;
using System;
using System.Linq;

namespace SOLNOTEC.SDK.Extension
{
    public class CPLLCSDKExtensionUIButtonList
    {
        #region Declarations
        readonly ICPLLCOwner owner;
        readonly string coverType;
        readonly int size;
        protected readonly string item;
        /// <summary>Button 1 first; an empty label hides the button.</summary>
        protected readonly string[] labels;

        /// <summary>Gets the id (1 … n) of a pressed button.</summary>
        public Action<int> onPressed;
        #endregion

        public CPLLCSDKExtensionUIButtonList(ICPLLCOwner owner, string coverType, int size, string item, int number)
        {
            this.owner = owner;
            this.coverType = coverType;
            this.size = size;
            this.item = item;
            labels = Enumerable.Repeat(string.Empty, number).ToArray();
        }

        public void setButton(int id, string label) => labels[id - 1] = label ?? string.Empty;

        public virtual void press(int id) => onPressed?.Invoke(id);

        public void publishList()
        {
            publish($"{item}.Cover", coverType);
            publish($"{item}.Size", size);
        }

        public virtual void publishButtons()
        {
            for (int id = 1; id <= labels.Length; id++)
            {
                publish($"{item} {id}.Label", labels[id - 1]);
                publish($"{item} {id}.Visible", labels[id - 1].Length > 0);
            }
        }

        protected void publish(string name, object value) => owner.setUIProperty(name, new DriverEntityValue(value));
    }
}
