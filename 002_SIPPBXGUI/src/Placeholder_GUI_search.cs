// PLACEHOLDER (skeleton): compile-only shells of the window's missing classes (search).
using System;
using System.Windows.Forms;
using SIPPBXv3;
namespace SIPPBXGUI
{
    public class SearchExtenCalls : System.Windows.Forms.Form { public SIPPBX pbx; }
    public class SearchACDAgentLog : System.Windows.Forms.Form { public SIPPBX pbx; }
}
