/*
 * Defines the two-way contract between a PBX plugin and the host that runs it. A plugin client
 * carries a name, a type and a reference to its host, exposes Start and Done, and must be
 * cloneable. The host exposes the call's channel and PBX objects, plus operations for audio, DTMF,
 * call routing, agent and hunt-group control, conference rooms and indexed user objects.
 */
using System;

namespace SIPPBXv3
{
    /// <summary>
    /// Because the interface derives from ICloneable, every plugin client must implement Clone,
    /// which returns object, so callers have to cast the copy back.
    /// </summary>
    public interface ISIPPBXPluginClient : ICloneable
    {
        string Name { get; set; }
        string Type { get; set; }
        /// <summary>
        /// Each client holds its host through this read-write property and reaches the host
        /// operations below through it.
        /// </summary>
        ISIPPBXPluginHost Host { get; set; }

        void Start();
        void Done();
    }

    public interface ISIPPBXPluginHost
        {
            GTAPIASM.GTAPIChan Channel { get; set; }
            SIPPBXChan PBX_Channel { get; set; }
            SIPPBXBase PBXBase { get; set; }
            VoiceMailBox VMB { get; set; }

            // Functions as a Plugin to get the PBX resources allocated.
            bool Register( ISIPPBXPluginClient ipi);

            // Plug-in's APIs. Supporting a plug-in framework.
            string DisplayMenu( string audio_fn, int maxDigits, string termStr, int timeOut, bool stopPlayingForFirstKey);
            /// <summary>
            /// The Ex forms take a list of audio files in place of one file name, and their
            /// remaining parameters match the single-file forms.
            /// </summary>
            string DisplayMenuEx(System.Collections.Generic.List<string> audio_files, int maxDigits, string termStr, int timeOut, bool stopPlayingForFirstKey);
            string DetectDTMF( int maxDigits, string termStr, int timeOut);
            string PlayAudio( string audio_fn, int maxDigits, string termStr, int timeOut);
            string PlayAudioEx(System.Collections.Generic.List<string> audio_files, int maxDigits, string termStr, int timeOut);
            string RecordAudio( string audio_fn, int maxDigits, string termStr, int timeOut);
            int HangUp();
            void WriteLog( string logInfo);
            /// <summary>
            /// Unlike RecordAudio, this variant returns nothing, so no collected input comes back
            /// through its return value.
            /// </summary>
            void RecordAudio2(string audio_fn, int maxDigits, string termStr, int timeOut);
            void StartPBX();
            void StopPBX();
            bool ToExtension( string exten_no);
            bool ToIVRMenu( string menu_name);
            bool ToHuntGroup( string acd_name, bool set_front);
            bool ToMonitorGroup( string mg_name);
            bool ToRingGroup( string rg_name);
            bool ToConferenceRoom( string conf_name);
            bool ToVoiceMailBox( string exten_no);
            bool ToPlugin( string plugin_name);
            
            bool ToNumber(string number, SIPAccount sip_acct);
            /// <summary>
            /// maxSec is passed by ref, so an implementation can read it and also write a new value
            /// back into the caller's variable, which ToNumber cannot do.
            /// </summary>
            bool ToNumberEx(string number, SIPAccount sip_acct, ref int maxSec);
            bool ToSIPServer(string destSIPIP, ushort destSIPPort, string caller, string callee, string auFile, ref int maxSec); // direct call other SIP server.

            bool DisconnectExtension( string exten_no);
            bool SetChanRunPlugin( int ch, string plugin_name);
            bool ResetChannel( int ch);
            bool ResetACDGroup( string acd_group_name);
            bool AgentLogin( string agent_code, string exten_no, string acd_name);
            bool AgentLogout( string agent_code, string exten_no, string acd_name);
            bool AgentPaused( string agent_code, int pause);
            
            // Conference Room APIs.
            bool SetChanInConferenceRoom( int ch, string conf_name, int opt);
            void SetChanConferenceBitMask( int ch, UInt32 bitMask);

            SIPConferRoom GetConferenceRoomByName( string conf_name);
            IntPtr GetConferenceRoomHandle( string conf_name);
            int GetConferenceRoomIndex( string conf_name);
            SIPConferRoom CreateConferenceRoom( string conf_name);
            void DestroyConferenceRoom( string conf_name);

            // User Defined API
            object GetUserObj(int idx);
            bool SetUserObj(int idx, object obj);

            /// <summary>
            /// Per-channel user objects are addressed by channel number and slot index, while
            /// GetUserObj and SetUserObj take only a slot index.
            /// </summary>
            object GetChanUserObj(int ch, int idx);
            bool SetChanUserObj(int ch, int idx, object obj);
        }

}
