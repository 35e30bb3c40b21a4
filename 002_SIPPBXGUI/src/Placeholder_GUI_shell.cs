// PLACEHOLDER (skeleton): compile-only shells of the window's missing classes (shell).
using System;
using System.Windows.Forms;
using SIPPBXv3;
namespace SIPPBXv3
{
    // shell of the engine's SIPPBXCFG until it lands (remove then)
    public static class SIPPBXCFG { public static int LoadConfigFromXML(string path, SIPPBX pbx, SIPPBXLog log) { return 0; } }
}
