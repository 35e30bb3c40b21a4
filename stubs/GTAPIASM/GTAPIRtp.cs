// Stand-in for the GTAPIASM SIP/RTP telephony SDK: the RTP media of connected channels. Every
// 20 ms each connected channel hands the engine the phone's audio (On_RecvRTPPacket: 160 samples
// of 16-bit 8 kHz PCM, silence but for the in-band tones of the digits the phone sends) and the
// frame about to go to the phone (On_SentRTPPacket); a run of frames the engine filled with sound
// is told to the phone as `AUDIO <frames>` when it ends.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

namespace GTAPIASM
{
    public partial class GTAPIEnv
    {
        private static readonly string DtmfKeys = "123A456B789C*0#D";
        private static readonly int[] DtmfRows = { 697, 770, 852, 941 }, DtmfCols = { 1209, 1336, 1477, 1633 };

        private void MediaLoop()
        {
            byte[] rx = new byte[320], tx = new byte[320];
            while (_running)
            {
                Thread.Sleep(20);
                for (int ch = 0; ch < _chans.Length; ch++)
                {
                    GTAPIChan c = _chans[ch];
                    ushort seq;
                    uint ts;
                    lock (_lk)
                    {
                        if (c.ch_status != GTAPI_CHANNEL_STATE.CH_S_CONNECTED)
                        {
                            c._tones.Clear();
                            c._replyFrames = 0;
                            continue;
                        }
                        ToneFrame(c, rx);
                        seq = ++c._rtpSeq;
                        ts = c._rtpTs += 160;
                    }
                    Array.Clear(tx, 0, tx.Length);
                    GCHandle hrx = GCHandle.Alloc(rx, GCHandleType.Pinned), htx = GCHandle.Alloc(tx, GCHandleType.Pinned);
                    try
                    {
                        On_RecvRTPPacket(ch, 0, hrx.AddrOfPinnedObject(), rx.Length, seq, ts, IntPtr.Zero);
                        On_SentRTPPacket(ch, 0, htx.AddrOfPinnedObject(), tx.Length, seq, ts, IntPtr.Zero);
                    }
                    catch (Exception e)
                    {
                        LOG_Trace((int)GTAPI_LOG.GTAPI_LOG_ERROR, "GTAPI: RTP handler: " + e.Message);
                    }
                    finally
                    {
                        hrx.Free();
                        htx.Free();
                    }
                    lock (_lk)
                    {
                        if (Array.Exists(tx, b => b != 0))
                            c._replyFrames++;
                        else if (c._replyFrames > 0)
                        {
                            c._phone?.Write("AUDIO " + c._replyFrames);
                            c._replyFrames = 0;
                        }
                    }
                }
            }
        }

        // The next 20 ms of the phone's audio: each queued digit sounds for 100 ms, then 60 ms quiet
        private static void ToneFrame(GTAPIChan c, byte[] frame)
        {
            Array.Clear(frame, 0, frame.Length);
            if (c._tones.Count == 0)
                return;
            int part = c._toneFrame++;
            int k = DtmfKeys.IndexOf(char.ToUpper(c._tones.Peek()));
            if (part < 5 && k >= 0)
                for (int i = 0; i < 160; i++)
                {
                    double t = (part * 160 + i) / 8000.0;
                    short s = (short)(4000 * (Math.Sin(2 * Math.PI * DtmfRows[k / 4] * t) + Math.Sin(2 * Math.PI * DtmfCols[k % 4] * t)));
                    frame[2 * i] = (byte)s;
                    frame[2 * i + 1] = (byte)(s >> 8);
                }
            if (c._toneFrame == 8)
            {
                c._tones.Dequeue();
                c._toneFrame = 0;
            }
        }
    }
}
