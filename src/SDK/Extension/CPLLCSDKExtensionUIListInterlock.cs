/*
 * A UI button list where one button at a time is selected: a press or setMode selects a button,
 * and the host's UI shows it as "{item} n.Selected".
 */
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Extension
{
    public class CPLLCSDKExtensionUIListInterlock : CPLLCSDKExtensionUIButtonList
    {
        /// <summary>The selected button's id, 0 for none.</summary>
        int selected;

        public CPLLCSDKExtensionUIListInterlock(ICPLLCOwner owner, string coverType, int size, string item, int number)
            : base(owner, coverType, size, item, number) { }

        /// <summary>The selected button's label, "" when none is.</summary>
        public string Current => selected == 0 ? string.Empty : labels[selected - 1];

        /// <summary>Selects the button labelled mode; none when no label is mode.</summary>
        public void setMode(string mode) => select(string.IsNullOrEmpty(mode) ? 0 : System.Array.IndexOf(labels, mode) + 1);

        public override void press(int id)
        {
            select(id);
            base.press(id);
        }

        public override void publishButtons()
        {
            base.publishButtons();
            for (int id = 1; id <= labels.Length; id++)
                publish($"{item} {id}.Selected", id == selected);
        }

        void select(int id)
        {
            selected = id;
            publishButtons();
        }
    }
}
