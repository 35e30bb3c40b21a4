// PLACEHOLDER (skeleton): compile-only shells of the window's missing classes (dialogs2).
using System;
using System.Windows.Forms;
using SIPPBXv3;
namespace SIPPBXGUI
{
    public class ACDHuntGroupList : System.Windows.Forms.Form { public SIPPBX pbx; public PBXMainForm main_form; }
    public class ACDAgentList : System.Windows.Forms.Form { public SIPPBX pbx; }
    public class RingGroupList : System.Windows.Forms.Form { public SIPPBX pbx; public PBXMainForm main_form; }
    public class MonitorGroupList : System.Windows.Forms.Form { public SIPPBX pbx; public PBXMainForm main_form; }
    public class PagingGroupList : System.Windows.Forms.Form { public SIPPBX pbx; public PBXMainForm main_form; }
    public class PickupGroupList : System.Windows.Forms.Form { public SIPPBX pbx; public PBXMainForm main_form; }
    public class ConferoomList : System.Windows.Forms.Form { public SIPPBX pbx; }
    public class CallLimitList : System.Windows.Forms.Form { public SIPPBX pbx; }
    public class CallBlockList : System.Windows.Forms.Form { public SIPPBX pbx; }
    public class CallBackList : System.Windows.Forms.Form { public SIPPBX pbx; }
    public class AutoDialerTaskList : System.Windows.Forms.Form { public SIPPBX pbx; }
    public class AutoDialerCallAdd : System.Windows.Forms.Form { public SIPPBX pbx; }
    public class OpenAIAgentList : System.Windows.Forms.Form { public SIPPBX pbx; public PBXMainForm main_form; }
}
