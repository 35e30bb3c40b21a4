// PLACEHOLDER (skeleton): compile-only shells of the window's missing classes (shell).
using System;
using System.Windows.Forms;
using SIPPBXv3;
namespace SIPPBXv3
{
    public class SIPPBXGUILog : SIPPBXLog
    {
        public SIPPBXGUI.PBXMainForm mMainForm;
        public override void LogoutText(string s) { }
    }
}
namespace SIPPBXGUI
{
    static class Program { [STAThread] static void Main() { } }
    namespace Properties { internal static class Resources { internal static System.Drawing.Bitmap Add, Remove, Write_Document, Play, Stop, cancel2, green_small_check; internal static System.Drawing.Icon lanvaBexPBX1; } }
    public class UserAcct { public string userName = ""; public string passWord = ""; public int permit; }
    public class PBXV2About : System.Windows.Forms.Form { public SIPPBX pbx; public PBXMainForm parent_form; }
    public class LanvabexAbout : System.Windows.Forms.Form { }
    public class lanvaBexSupport : System.Windows.Forms.Form { }
    public class RegLicForm : System.Windows.Forms.Form { public SIPPBX pbx; public PBXMainForm parent_form; }
    public class PBXSystemSetForm : System.Windows.Forms.Form { public SIPPBX pbx; }
    public class SIPNetSet : System.Windows.Forms.Form { public SIPPBX pbx; public PBXMainForm main_form; }
    public class SIPProxySiteEdit : System.Windows.Forms.Form { public SIPPBX pbx; }
    public class ServerFoldersForm : System.Windows.Forms.Form { public SIPPBX pbx; }
    public class SpecialNumForm : System.Windows.Forms.Form { public SIPPBX pbx; }
    public class LoadBalanceConfig : System.Windows.Forms.Form { public SIPPBX pbx; }
    public class PluginListForm : System.Windows.Forms.Form { public SIPPBX pbx; }
    public class UserList : System.Windows.Forms.Form { public PBXMainForm mainForm; }
    public class UserLogIn : System.Windows.Forms.Form { public string userName = ""; public string passWord = ""; }
    public class SecurityList : System.Windows.Forms.Form { public SIPPBX pbx; }
}
