// Stand-in for the GTAPIASM SIP/RTP telephony SDK: media on channels and conferences. No RTP is
// sent: playing a file tells the phone `PLAY <file>` and lasts as long as the file's WAV data; a
// recording writes a mu-law 8 kHz WAV file of silence as long as the time recorded (phones send
// no audio); digits come from the phones' DTMF lines.
using System;
using System.Collections.Generic;
using System.IO;

namespace GTAPIASM
{
    internal class GTConf
    {
        public IntPtr handle;
        public int index, playGen;
        public bool playing;
        public Dictionary<int, int> chans = new Dictionary<int, int>();
        public List<string> list = new List<string>();
        public GTRecord rec;
    }

    public partial class GTAPIEnv
    {
        private readonly List<GTConf> _confs = new List<GTConf>();
        private int _confSeq;
        private readonly Random _rnd = new Random();

        private GTCollect NewCollect(int max, string term, int ms, Action<int, string> done) => new GTCollect { max = max, term = term ?? "", ms = ms, done = done };

        private static void Off(GTCollect k)
        {
            if (k != null)
                k.on = false;
        }

        // (Re)starts the time-out of a collection
        private void Arm(GTCollect k)
        {
            int g = ++k.gen;
            if (k.ms > 0)
                After(k.ms, () => { if (k.on && k.gen == g) EndCollect(k, 0); });
        }

        private void EndCollect(GTCollect k, int reason)
        {
            k.on = false;
            k.done(reason, k.buf);
        }

        private void Digit(GTCollect k, char d)
        {
            if (k == null || !k.on)
                return;
            k.buf += d;
            if (k.term.IndexOf(d) >= 0)
                EndCollect(k, 2);
            else if (k.max > 0 && k.buf.Length >= k.max)
                EndCollect(k, 1);
            else
                Arm(k);
        }

        public void Send_EnableDTMF(int ch, int maxDigits, string term, int timeout)
        {
            lock (_lk)
            {
                Off(_chans[ch]._dtmf);
                _chans[ch]._dtmf = NewCollect(maxDigits, term, timeout, (r, buf) => QueueEvent(() => On_RecvDTMFDone(ch, r, buf)));
                Arm(_chans[ch]._dtmf);
            }
        }

        public void Send_DisableDTMF(int ch) => Locked(() => Off(_chans[ch]._dtmf));

        // Digits sent to the far end travel in the media; a text phone gets no line for them
        public void Send_PlayDTMFStr(int ch, string digits) { }
        public void Send_ClearAudio(int ch) => Locked(() => _chans[ch]._playList.Clear());
        public void Send_AddAudio(int ch, string file, int flags) => Locked(() => _chans[ch]._playList.Add(file));

        // Plays file, or the play list when file is "". With digit limits the first digit stops
        // the prompt, and the play ends when the digits are complete (2) or time out (0).
        public void Send_PlayAudio(int ch, string file, int maxDigits, string term, int timeout, int flags)
        {
            lock (_lk)
            {
                GTAPIChan c = _chans[ch];
                int g = ++c._playGen;
                Off(c._playDigits);
                c._playDigits = maxDigits > 0 || !string.IsNullOrEmpty(term) || timeout > 0
                    ? NewCollect(maxDigits, term, timeout, (r, buf) => EndPlay(c, g, r == 0 ? 0 : 2, buf)) : null;
                PlayNext(c, g, ++c._audioGen, string.IsNullOrEmpty(file) ? new List<string>(c._playList) : new List<string> { file }, 0);
            }
        }

        private void PlayNext(GTAPIChan c, int g, int audio, List<string> files, int n)
        {
            if (c._audioGen != audio)
                return;
            if (n < files.Count)
            {
                c._phone?.Write("PLAY " + files[n]);
                After(GTWav.Millis(files[n]), () => PlayNext(c, g, audio, files, n + 1));
            }
            else if (c._playDigits != null && c._playDigits.ms > 0)
                Arm(c._playDigits);         // the prompt is over: the time-out for digits runs
            else
                EndPlay(c, g, 1, "");
        }

        private void EndPlay(GTAPIChan c, int g, int reason, string buf)
        {
            if (c._playGen != g)
                return;
            c._playGen++;
            c._audioGen++;
            Off(c._playDigits);
            c._playDigits = null;
            QueueEvent(() => On_RecvAudioPlayDone(c.index, reason, buf));
        }

        public void Send_StopAudio(int ch) => Send_StopAudioEx(ch, 0, "");

        // Always reports the play as stopped (5), even when nothing played; code 1 stops the play
        // only, any other code ends a recording too
        public void Send_StopAudioEx(int ch, int code, string desc)
        {
            lock (_lk)
            {
                GTAPIChan c = _chans[ch];
                EndPlay(c, c._playGen, 5, c._playDigits != null ? c._playDigits.buf : "");
                if (c._rec != null && code != (int)GTAPI_STATUS.GTAPI_AUDIO_STOP_CODE.GTAPI_AUDIO_STOP_CODE_USER_DEFINE)
                    EndRecord(c, 5);
            }
        }

        public void Send_RecordAudio2(int ch, string file, int maxDigits, string term, int timeout, uint flags)
        {
            lock (_lk)
            {
                GTAPIChan c = _chans[ch];
                GTRecord r = new GTRecord { file = file };
                if (c._rec != null)
                    WriteRecording(c._rec);
                r.digits = NewCollect(maxDigits, term, timeout, (res, buf) => { if (c._rec == r) EndRecord(c, res); });
                c._rec = r;
                Arm(r.digits);
            }
        }

        private void EndRecord(GTAPIChan c, int reason)
        {
            GTRecord r = c._rec;
            c._rec = null;
            WriteRecording(r);
            QueueEvent(() => On_RecvAudioRecordDone(c.index, reason, r.digits.buf));
        }

        private void WriteRecording(GTRecord r)
        {
            Off(r.digits);
            if (!GTWav.WriteSilence(r.file, (DateTime.Now - r.start).TotalMilliseconds))
                LOG_Trace((int)GTAPI_LOG.GTAPI_LOG_ERROR, "GTAPI: cannot write the recording " + r.file);
        }

        // Plays the first (or a random) *.wav of dir over and over until stopped; no done event
        public void Send_StartMusicOnHold(int ch, string dir, int random, int flags)
        {
            lock (_lk)
            {
                string[] files = Directory.Exists(dir) ? Directory.GetFiles(dir, "*.wav") : new string[0];
                Array.Sort(files, StringComparer.OrdinalIgnoreCase);
                MusicNext(_chans[ch], ++_chans[ch]._mohGen, files, random != 0);
            }
        }

        private void MusicNext(GTAPIChan c, int g, string[] files, bool random)
        {
            if (c._mohGen != g || files.Length == 0)
                return;
            string f = files[random ? _rnd.Next(files.Length) : 0];
            c._phone?.Write("PLAY " + f);
            After(Math.Max(1000, GTWav.Millis(f)), () => MusicNext(c, g, files, random));
        }

        public void Send_StopMusicOnHold(int ch) => Locked(() => _chans[ch]._mohGen++);

        private GTConf Conf(int index) => _confs.Find(x => x.index == index);
        private GTConf Conf(IntPtr handle) => _confs.Find(x => x.handle == handle);

        public IntPtr CreateConf()
        {
            lock (_lk)
            {
                int idx = 0;
                while (Conf(idx) != null)
                    idx++;
                GTConf f = new GTConf { handle = new IntPtr(++_confSeq), index = idx };
                _confs.Add(f);
                return f.handle;
            }
        }

        public void DestroyConf(IntPtr conf)
        {
            lock (_lk)
            {
                GTConf f = Conf(conf);
                if (f == null)
                    return;
                f.playGen++;
                if (f.rec != null)
                    EndConfRecord(f, 5);
                _confs.Remove(f);
            }
        }

        public int GetConfIndex(IntPtr conf)
        {
            lock (_lk)
                return Conf(conf) != null ? Conf(conf).index : -1;
        }

        public void SetChanInConf(IntPtr conf, int ch, int on)
        {
            lock (_lk)
            {
                GTConf f = Conf(conf);
                if (f != null && on != 0)
                    f.chans[ch] = on;
                else if (f != null)
                    f.chans.Remove(ch);
            }
        }

        public void SetChanConfMask(int ch, uint mask) => Locked(() => _chans[ch]._confMask = mask);
        public void Send_ConfAddAudio(int conf, string file, int flags) => Locked(() => Conf(conf)?.list.Add(file));
        public void Send_ConfClearAudio(int conf) => Locked(() => Conf(conf)?.list.Clear());

        // Plays to every channel in the room; digit limits do not apply to a room
        public void Send_ConfPlayAudio(int conf, string file, int maxDigits, string term, int timeout, int flags)
        {
            lock (_lk)
            {
                GTConf f = Conf(conf);
                if (f == null)
                    return;
                f.playing = true;
                ConfPlayNext(f, ++f.playGen, string.IsNullOrEmpty(file) ? new List<string>(f.list) : new List<string> { file }, 0);
            }
        }

        private void ConfPlayNext(GTConf f, int g, List<string> files, int n)
        {
            if (f.playGen != g)
                return;
            if (n < files.Count)
            {
                foreach (int ch in f.chans.Keys)
                    _chans[ch]._phone?.Write("PLAY " + files[n]);
                After(GTWav.Millis(files[n]), () => ConfPlayNext(f, g, files, n + 1));
                return;
            }
            f.playGen++;
            f.playing = false;
            QueueEvent(() => On_RecvConfAudioPlayDone(f.index, 1, ""));
        }

        // code 1 stops the play, 2 the recording, any other both; only what runs reports 5
        public void Send_ConfStopAudioEx(int conf, int code, string desc)
        {
            lock (_lk)
            {
                GTConf f = Conf(conf);
                if (f != null && code != 2 && f.playing)
                {
                    f.playGen++;
                    f.playing = false;
                    QueueEvent(() => On_RecvConfAudioPlayDone(conf, 5, ""));
                }
                if (f != null && code != 1 && f.rec != null)
                    EndConfRecord(f, 5);
            }
        }

        public void Send_ConfRecordAudio(int conf, string file, int maxDigits, string term, int timeout, int flags)
        {
            lock (_lk)
            {
                GTConf f = Conf(conf);
                GTRecord r = new GTRecord { file = file };
                if (f == null)
                    return;
                if (f.rec != null)
                    WriteRecording(f.rec);
                r.digits = NewCollect(0, "", timeout, (res, buf) => { if (f.rec == r) EndConfRecord(f, res); });
                f.rec = r;
                Arm(r.digits);
            }
        }

        private void EndConfRecord(GTConf f, int reason)
        {
            WriteRecording(f.rec);
            f.rec = null;
            QueueEvent(() => On_RecvConfAudioRecordDone(f.index, reason, ""));
        }
    }
}
