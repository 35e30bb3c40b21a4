// Stand-in for the GTAPIASM SIP/RTP telephony SDK: one channel. Instead of a SIP dialog with RTP
// media it keeps the call state in memory and, when a phone is on the call, the text-line phone
// (GTAPIPhone.cs) that stands for the remote party.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace GTAPIASM
{
    public class GTAPIChan
    {
        public int index;
        public GTAPI_CHANNEL_STATE ch_status;
        public string caller_num = "";
        public string callee_num = "";
        public bool originate;
        public DateTime call_start_time = DateTime.Now;
        public GTAPIEnv pEnv;

        // Changed only under pEnv._lk
        internal GTAPIPhone _phone;                 // the phone that is the remote party, or null
        internal int _lastCode, _credit, _codec;    // last final SIP code; 1 for a phone's call
        internal string _callID = "", _pai = "";
        internal uint _confMask;
        internal bool _vad;                         // voice detection waits for the connection
        internal List<int> _links = new List<int>();    // duplex (media) connected channels
        internal int _halfTo = -1;                      // one-way media target
        internal List<string> _playList = new List<string>();
        internal int _playGen, _audioGen, _mohGen, _timerGen;   // a bump cancels what runs
        internal GTCollect _playDigits, _dtmf;
        internal GTRecord _rec;
        internal Queue<char> _tones = new Queue<char>();    // digits still to sound in the media
        internal int _toneFrame, _replyFrames;
        internal ushort _rtpSeq;
        internal uint _rtpTs;
        internal ConcurrentDictionary<int, object> _userObj = new ConcurrentDictionary<int, object>();

        public bool Reserve()
        {
            lock (pEnv._lk)
            {
                if (ch_status != GTAPI_CHANNEL_STATE.CH_S_IDLE)
                    return false;
                ch_status = GTAPI_CHANNEL_STATE.CH_S_RESERVED;
                return true;
            }
        }

        public void Free()
        {
            lock (pEnv._lk)
                ch_status = GTAPI_CHANNEL_STATE.CH_S_IDLE;
        }
    }

    // Digits collected from a phone: end on maxDigits (1), a term char (2) or the time-out (0)
    internal class GTCollect
    {
        public int max, ms, gen;
        public string term = "", buf = "";
        public bool on = true;
        public Action<int, string> done;        // (reason, digits)
    }

    // A recording in progress: its file is written when it ends
    internal class GTRecord
    {
        public string file;
        public DateTime start = DateTime.Now;
        public GTCollect digits;
    }
}
