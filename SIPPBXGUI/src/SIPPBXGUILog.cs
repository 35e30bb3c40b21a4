using System;

namespace SIPPBXv3
{
    /// <summary>
    /// The log the window hands to the engine's code: its lines go to the main form's log box.
    /// </summary>
    public class SIPPBXGUILog : SIPPBXLog
    {
        public SIPPBXGUI.PBXMainForm mMainForm;

        public override void LogoutText(string s)
        {
            if (mMainForm != null)
            {
                mMainForm.LogoutText(s);
            }
        }
    }
}
