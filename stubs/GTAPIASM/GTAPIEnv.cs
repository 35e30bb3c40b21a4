// PLACEHOLDER (skeleton): the surface of the GTAPIASM stand-in; bodies come with the stand-in.
using System;

namespace GTAPIASM
{
    public enum GTAPI_CHANNEL_STATE { CH_S_IDLE = 0, CH_S_RESERVED, CH_S_OFFERING, CH_S_DIALING, CH_S_CONNECTED, CH_S_HELD_LOCAL, CH_S_HELD_REMOTE, CH_S_DISCONNECTING }
    public enum GTAPI_LOG { GTAPI_LOG_ERROR = 1, GTAPI_LOG_STATE = 4 }
    public enum GTAPI_SIP_ADDR_TAG { GTAPI_SIP_ADDR_TAG_NAME = 0, GTAPI_SIP_ADDR_TAG_USER = 1, GTAPI_SIP_ADDR_TAG_HOST = 2, GTAPI_SIP_ADDR_TAG_PORT = 3 }
    public class GTAPI_STATUS
    {
        public enum GTAPI_AUDIO_STOP_CODE { GTAPI_AUDIO_STOP_CODE_USER_DEFINE = 1 }
        public enum GTAPI_TRACE_LEVEL { GTAPI_TRACE_LEVEL_ERROR = 1, GTAPI_TRACE_LEVEL_DETAIL = 4 }
        public enum GTAPI_AUDIO_INPUT_TYPE { GTAPI_AUDIO_INPUT_TYPE_NONE = 0, GTAPI_AUDIO_INPUT_TYPE_DTMF = 1 }
    }

    public class GTAPIChan
    {
        public int index;
        public GTAPI_CHANNEL_STATE ch_status;
        public string caller_num = "";
        public string callee_num = "";
        public bool originate;
        public DateTime call_start_time = DateTime.Now;
        public GTAPIEnv pEnv;
        public bool Reserve() { throw new NotImplementedException(); }
        public void Free() { throw new NotImplementedException(); }
    }

    public static class GTEncode
    {
        public static bool FileEncode(string src, string dst) { throw new NotImplementedException(); }
        public static bool FileDecode(string src, string dst) { throw new NotImplementedException(); }
    }

    public class GTAPIEnv
    {
        public static GTAPIEnv g_Env;
        public int SIPPort;
        public bool Initialize(int channelCount, int sipPort, string traceFile, int traceLevel) { throw new NotImplementedException(); }
        public void Release() { throw new NotImplementedException(); }
        public static string GetSIPAddressInfo(int type, string addr) { throw new NotImplementedException(); }
        public static string MakeSIPAddrByContactInfo(string contact) { throw new NotImplementedException(); }
        public static bool IsInPrivateIPAddressRange(string ip) { throw new NotImplementedException(); }
        public static int GTAPI_AMULAW2PCM(string src, string dst) { throw new NotImplementedException(); }

        public GTAPIChan GetChannel(int ch) { throw new NotImplementedException(); }
        public int GetChannelCount() { throw new NotImplementedException(); }
        public bool ProcessGTAPIEvent() { throw new NotImplementedException(); }
        public void LOG_Trace(int level, string text) { throw new NotImplementedException(); }
        public string GetLicTo() { throw new NotImplementedException(); }
        public int GetChanAudioCodec(int ch) { throw new NotImplementedException(); }
        public void SetChanAudioCodec(int ch, int codec) { throw new NotImplementedException(); }
        public object GetUserObj(int idx) { throw new NotImplementedException(); }
        public bool SetUserObj(int idx, object obj) { throw new NotImplementedException(); }
        public object GetChanUserObj(int ch, int idx) { throw new NotImplementedException(); }
        public bool SetChanUserObj(int ch, int idx, object obj) { throw new NotImplementedException(); }
        public int GetChanLastMsgCode(int ch) { throw new NotImplementedException(); }
        public int GetChanCallCredit(int ch) { throw new NotImplementedException(); }
        public string GetChanCallID(int ch) { throw new NotImplementedException(); }
        public string GetMappedPublicSIPIPAddress() { throw new NotImplementedException(); }
        public int GetMappedPublicSIPIPPort() { throw new NotImplementedException(); }
        public string GetPAssertedIdentity(int ch) { throw new NotImplementedException(); }
        public void SetPAssertedIdentity(int ch, string pai) { throw new NotImplementedException(); }
        public void ProxyUpdateUserState(int pid, string user, string direction, string state) { throw new NotImplementedException(); }
        public void ProxySetUserMsg(int pid, string user, bool waiting, string account, int newCount, int oldCount, int newUrgent, int oldUrgent) { throw new NotImplementedException(); }

        public void Send_Make(int ch, string to, string from, string reqUri = "", string proxy = "", string authName = "", string authPass = "", string destIP = "", ushort destPort = 0) { throw new NotImplementedException(); }
        public void Send_Answer(int ch) { throw new NotImplementedException(); }
        public void Send_HangUp(int ch, int code, string desc) { throw new NotImplementedException(); }
        public void Send_Ring(int ch) { throw new NotImplementedException(); }
        public void Send_SessionProgress(int ch, string file) { throw new NotImplementedException(); }
        public void Send_PlayAudio(int ch, string file, int maxDigits, string term, int timeout, int flags) { throw new NotImplementedException(); }
        public void Send_AddAudio(int ch, string file, int flags) { throw new NotImplementedException(); }
        public void Send_ClearAudio(int ch) { throw new NotImplementedException(); }
        public void Send_StopAudio(int ch) { throw new NotImplementedException(); }
        public void Send_StopAudioEx(int ch, int code, string desc) { throw new NotImplementedException(); }
        public void Send_RecordAudio2(int ch, string file, int maxDigits, string term, int timeout, uint flags) { throw new NotImplementedException(); }
        public void Send_EnableDTMF(int ch, int maxDigits, string term, int timeout) { throw new NotImplementedException(); }
        public void Send_DisableDTMF(int ch) { throw new NotImplementedException(); }
        public void Send_PlayDTMFStr(int ch, string digits) { throw new NotImplementedException(); }
        public void Send_Hold(int ch) { throw new NotImplementedException(); }
        public void Send_Transfer(int ch, string to) { throw new NotImplementedException(); }
        public void Send_TransferEx(int ch, string to, int ch2) { throw new NotImplementedException(); }
        public void Send_DuplexConnect(int ch1, int ch2) { throw new NotImplementedException(); }
        public void Send_DuplexDisconnect(int ch1, int ch2) { throw new NotImplementedException(); }
        public void Send_RTPDuplexConnect(int ch1, int ch2) { throw new NotImplementedException(); }
        public void Send_ProxyConnect(int ch1, int ch2) { throw new NotImplementedException(); }
        public void Send_HalfConnect(int ch1, int ch2) { throw new NotImplementedException(); }
        public void Send_StartMusicOnHold(int ch, string dir, int random, int flags) { throw new NotImplementedException(); }
        public void Send_StopMusicOnHold(int ch) { throw new NotImplementedException(); }
        public void Send_AddTone(int ch, int freq, int ms) { throw new NotImplementedException(); }
        public void Send_StartToneDetection(int ch) { throw new NotImplementedException(); }
        public void Send_EnableVAD(int ch) { throw new NotImplementedException(); }
        public void Send_DisableVAD(int ch) { throw new NotImplementedException(); }
        public void Send_MessageText(int ch, string from, string to, string text) { throw new NotImplementedException(); }
        public void StartTimer(int ch, uint ms) { throw new NotImplementedException(); }
        public void StopTimer(int ch) { throw new NotImplementedException(); }

        public IntPtr CreateConf() { throw new NotImplementedException(); }
        public void DestroyConf(IntPtr conf) { throw new NotImplementedException(); }
        public int GetConfIndex(IntPtr conf) { throw new NotImplementedException(); }
        public void SetChanInConf(IntPtr conf, int ch, int on) { throw new NotImplementedException(); }
        public void SetChanConfMask(int ch, uint mask) { throw new NotImplementedException(); }
        public void Send_ConfPlayAudio(int conf, string file, int maxDigits, string term, int timeout, int flags) { throw new NotImplementedException(); }
        public void Send_ConfAddAudio(int conf, string file, int flags) { throw new NotImplementedException(); }
        public void Send_ConfClearAudio(int conf) { throw new NotImplementedException(); }
        public void Send_ConfStopAudioEx(int conf, int code, string desc) { throw new NotImplementedException(); }
        public void Send_ConfRecordAudio(int conf, string file, int maxDigits, string term, int timeout, int flags) { throw new NotImplementedException(); }

        public virtual void On_DetectHumanVoiceDone(int ch, int result) { }
        public virtual string On_ProxyNewCallSession(uint pid, uint sid, IntPtr msg, string authid, string fromid, string toid, string suri, string via, string saddr, ushort nport, bool bCredit) { return "channel"; }
        public virtual void On_ProxyUserRegistered(uint pid, string username, ulong tnow, uint exp_sec, string org_contact, string mapped_contact, string szUAName, int UANatType, string from_id, string to_id, string src_ip, ushort src_port) { }
        public virtual void On_RecvAudioPlayDone(int ch, int doneReason, string dtmfBuffer) { }
        public virtual void On_RecvAudioRecordDone(int ch, int doneReason, string dtmfBuffer) { }
        public virtual void On_RecvConfAudioPlayDone(int ch, int doneReason, string dtmfBuffer) { }
        public virtual void On_RecvConfAudioRecordDone(int ch, int doneReason, string dtmfBuffer) { }
        public virtual void On_RecvConnected(int ch) { }
        public virtual void On_RecvDTMFDone(int ch, int doneReason, string dtmfBuf) { }
        public virtual void On_RecvDTMFKeyUp(int ch, byte keyValue, uint ticks) { }
        public virtual void On_RecvDialing(int ch, string sCaller, string sCallee) { }
        public virtual void On_RecvError(int ch, int errCode) { }
        public virtual void On_RecvHolding(int ch, int hold_on) { }
        public virtual void On_RecvIdle(int ch, int code, string desc) { }
        public virtual void On_RecvMessageTextDelivered(int ch, int msg_code, string msg_txt) { }
        public virtual void On_RecvMessageText(int ch, string sFrom, string sTo, string sDestAddr, string sViaAddr, string sContent) { }
        public virtual void On_RecvNoAudio(int ch, int reserved) { }
        public virtual void On_RecvOffered(int ch, string sCaller, string sCallee, string sDestAddr, string sViaAddr, string sFromIP, ushort nFromPort) { }
        public virtual void On_RecvRTPPacket(int ch, int fmt, IntPtr buf, int buflen, ushort seq, uint timestamp, IntPtr pSysTime) { }
        public virtual void On_RecvRegStatus(int user_id, int status, int regtime) { }
        public virtual void On_RecvRinging(int ch) { }
        public virtual void On_RecvSessionProgress(int ch) { }
        public virtual void On_RecvToneDetected(int ch, int freq) { }
        public virtual void On_RecvTransfering(int ch, string sAddr, string sReplaceCallID, string sReplaceFromTag, string sReplaceToTag) { }
        public virtual void On_SentRTPPacket(int ch, int fmt, IntPtr buf, int buflen, ushort seq, uint timestamp, IntPtr pSysTime) { }
        public virtual void On_Timer(int ch) { }
    }
}
