// PLACEHOLDER (skeleton): shells of the missing steps and flows; bodies come with the engine issue.
using System;
using System.Collections.Generic;
namespace SIPPBXv3
{
    public class GTOpAudioPlay : GTOpAsync
    {
        public List<string> audio_file_list; public List<string> dtmf_options_list; public int max_digits; public string term_str; public int time_out;
        public int timeout1; public SIPPBXChan monitor_chan; public bool dtmf_matched;
        public GTOpAudioPlay(GTOpAsyncCompound ac, GTSIPPBXEnv env, SIPPBXChan pbx_chan, string dtmfStr, List<string> a_f, List<string> d_o, int maxDigits, string termStr, int timeOut) : base(ac, env, pbx_chan, dtmfStr) { }
        public bool isDTMFMatched() { return dtmf_matched; }
    }
    public class GTOpAnswerCall : GTOpAsync
    {
        public GTOpAnswerCall(GTOpAsyncCompound ac, GTSIPPBXEnv env, SIPPBXChan pbx_chan) : base(ac, env, pbx_chan, "") { }
    }
    public class GTOpAudioRecord : GTOpAsync
    {
        public GTOpAudioRecord(GTOpAsyncCompound ac, GTSIPPBXEnv env, SIPPBXChan pbx_chan, string audio_fn, int maxDigits, string termStr, int timeOut) : base(ac, env, pbx_chan, "") { }
    }
    public class GTOpCallBridge : GTOpAsyncCompound
    {
        public GTOpCallBridge(SIPPBX pbx, GTSIPPBXEnv env, SIPPBXChan pbxChan, SIPPBXChan pbxChan1) { }
    }
    public class GTOpCallPark : GTOpAsyncCompound
    {
        public GTOpCallPark(SIPPBX pbx, GTSIPPBXEnv env, SIPPBXChan pbxChan, SIPPBXParkingSlot ps) { }
    }
    public class GTOpCallTransConsultTrunk : GTOpAsyncCompound
    {
        public GTOpCallTransConsultTrunk(SIPPBX pbx, GTSIPPBXEnv env, SIPPBXChan pbxChan, SIPPBXChan pbxChan1, string trunk_num) { }
    }
    public class GTOpACD : GTOpAsyncCompound
    {
        public GTOpACD(SIPPBX pbx, GTSIPPBXEnv env, SIPPBXChan pbxChan, SIPPBXACDHuntGroup acd, string moh_dir, bool b) { }
    }
    public class GTOpACDAgentLog : GTOpAsyncCompound
    {
        public GTOpACDAgentLog(SIPPBX pbx, GTSIPPBXEnv env, SIPPBXChan pbxChan, bool login) { }
    }
    public class GTOpPincodeCall : GTOpAsyncCompound
    {
        public GTOpPincodeCall(SIPPBX pbx, GTSIPPBXEnv env, SIPPBXChan pbxChan) { }
    }
    public class GTOpPluginCompound : GTOpAsyncCompound
    {
        public GTOpAudioPlay _op_audio_play; public GTOpAudioPlayEx _op_audio_play_ex; public GTOpAudioRecord _op_audio_record; public GTOpCallTransfer _op_call_transfer; public GTOpDTMFDetect _op_dtmf_detect; public OP_RESULT _result;
        public GTOpPluginCompound(SIPPBX pbx, GTSIPPBXEnv env, SIPPBXChan pbxChan) { }
    }
}
