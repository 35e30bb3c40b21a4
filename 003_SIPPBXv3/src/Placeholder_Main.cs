// PLACEHOLDER (skeleton): shell of SIPPBXCFG until it lands.
using System;
namespace SIPPBXv3
{
    // shell of SIPPBXCFG until it lands (remove then)
    public static class SIPPBXCFG { public static int LoadConfigFromXML(string path, SIPPBX pbx, SIPPBXLog log) { return 0; } }
}
