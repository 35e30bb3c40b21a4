// PLACEHOLDER (skeleton): compile-only shells of the window's missing classes (dialogs1).
using System;
using System.Windows.Forms;
using SIPPBXv3;
namespace SIPPBXGUI
{
    public class SIPAccEdit : System.Windows.Forms.Form { public SIPPBX pbx; public PBXMainForm main_form; }
    public class ExtenEdit : System.Windows.Forms.Form { public SIPPBX pbx; public PBXMainForm main_form; }
    public class SelectExtenForm : System.Windows.Forms.Form { public SIPPBX pbx; public SIPPBXExten sel_ext; public SIPPBXACDHuntGroup sel_acd; }
    public class DialPlanList : System.Windows.Forms.Form { public SIPPBX pbx; public PBXMainForm main_form; }
    public class IVRMenuList : System.Windows.Forms.Form { public SIPPBX pbx; }
    public class ParkingSlotEdit : System.Windows.Forms.Form { public SIPPBX pbx; public SIPPBXParkingSlot ps; }
}
