/*
 * The UI of a list of buttons: each button's label, tooltip and icon, whether the list is enabled
 * and its device available, all shown through the owner's UI values under the list's item name,
 * each button by its id (firstId plus its number). A press is passed on through onPressed. The
 * interlock list also shows which one mode is current.
 */
using System;

namespace SOLNOTEC.SDK.Extension
{
    public class CPLLCSDKExtensionUIButtonList
    {
        public Action<int> onPressed;
        protected readonly ICPLLCOwner owner;
        protected readonly string item;
        private readonly string coverType;
        private readonly int firstId;

        public CPLLCSDKExtensionUIButtonList(ICPLLCOwner owner, string coverType, int firstId, string item, int number)
        {
            this.owner = owner;
            this.coverType = coverType;
            this.firstId = firstId;
            this.item = item;
            this.number = number;
        }

        public int number { get; }

        /// <summary>
        /// Shows button n (1 to number) with its values: label, tooltip and icon, as many as given;
        /// null hides it.
        /// </summary>
        public void setButton(int n, string[] values)
        {
            string id = $"{item}.{firstId + n}";
            owner.SetUiValue(id + ".visible", values != null);
            owner.SetUiValue(id + ".label", values != null && values.Length > 0 ? values[0] : string.Empty);
            owner.SetUiValue(id + ".tooltip", values != null && values.Length > 1 ? values[1] : string.Empty);
            owner.SetUiValue(id + ".icon", values != null && values.Length > 2 ? values[2] : string.Empty);
        }

        public void show(string title, bool enabled, bool available)
        {
            owner.SetUiValue(item + ".cover", coverType);
            owner.SetUiValue(item + ".title", title);
            owner.SetUiValue(item + ".enabled", enabled);
            owner.SetUiValue(item + ".available", available);
        }

        public void press(int n)
        {
            onPressed?.Invoke(n);
        }
    }

    public class CPLLCSDKExtensionUIListInterlock : CPLLCSDKExtensionUIButtonList
    {
        public CPLLCSDKExtensionUIListInterlock(ICPLLCOwner owner, string coverType, int firstId, string item, int number) :
            base(owner, coverType, firstId, item, number)
        {
        }

        public string Current { get; private set; } = string.Empty;

        public void setMode(string mode)
        {
            Current = mode ?? string.Empty;
            owner.SetUiValue(item + ".mode", Current);
        }
    }
}
