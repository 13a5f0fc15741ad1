/*
 * A list of buttons the owner's entity shows, one property a button holding its label, numbered
 * from first. The interlock list also shows which one is the selected mode: setMode selects the
 * button labelled with the mode, labelling a free button with it first if none is.
 */
using SOLNOTEC.BaseClass.EntityModel;

namespace SOLNOTEC.SDK.Extension
{
    public class CPLLCSDKExtensionUIButtonList
    {
        protected readonly object mLock = new object();
        protected readonly SOLNOTECProperty<string>[] buttons;

        public CPLLCSDKExtensionUIButtonList(ICPLLCOwner owner, string coverType, int first, string item, int number)
        {
            CoverType = coverType;
            buttons = new SOLNOTECProperty<string>[number];
            for (int i = 0; i < number; i++)
                buttons[i] = new SOLNOTECProperty<string>(owner, item + (first + i)) { Value = string.Empty };
        }

        public string CoverType { get; }
    }

    public class CPLLCSDKExtensionUIListInterlock : CPLLCSDKExtensionUIButtonList
    {
        private readonly SOLNOTECProperty<string> mCurrent;

        public CPLLCSDKExtensionUIListInterlock(ICPLLCOwner owner, string coverType, int first, string item, int number) :
            base(owner, coverType, first, item, number)
        {
            mCurrent = new SOLNOTECProperty<string>(owner, item + "_Selected") { Value = string.Empty };
        }

        public string Current => mCurrent.Value;

        /// <summary>
        /// A mode that has no button and finds no free one is not selected.
        /// </summary>
        public void setMode(string mode)
        {
            lock (mLock)
            {
                SOLNOTECProperty<string> button = System.Array.Find(buttons, b => b.Value == mode) ?? System.Array.Find(buttons, b => b.Value == string.Empty);
                if (button == null)
                    return;
                button.Value = mode;
                mCurrent.Value = mode;
            }
        }
    }
}
