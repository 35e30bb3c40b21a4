// STAND-IN for Yeti.MMedia.Mp3's Mp3Writer/Mp3WriterConfig (the MP3 encoder of recordings): only
// the members SIPPBXWavWorkProcess calls; the encoding is done by Debian's libmp3lame.so.0
// (package libmp3lame0). Input is 16-bit PCM as WaveLib.WaveStream reads it.
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Yeti.MMedia.Mp3
{
    public class Mp3WriterConfig
    {
        public WaveLib.WaveFormat Format;

        public Mp3WriterConfig(WaveLib.WaveFormat format)
        {
            Format = format;
        }
    }

    public class Mp3Writer
    {
        const string Lame = "libmp3lame.so.0";
        [DllImport(Lame)] static extern IntPtr lame_init();
        [DllImport(Lame)] static extern int lame_set_in_samplerate(IntPtr gfp, int rate);
        [DllImport(Lame)] static extern int lame_set_num_channels(IntPtr gfp, int channels);
        [DllImport(Lame)] static extern int lame_init_params(IntPtr gfp);
        [DllImport(Lame)] static extern int lame_encode_buffer_interleaved(IntPtr gfp, short[] pcm, int samplesPerChannel, byte[] mp3, int mp3Size);
        [DllImport(Lame)] static extern int lame_encode_buffer(IntPtr gfp, short[] left, short[] right, int samples, byte[] mp3, int mp3Size);
        [DllImport(Lame)] static extern int lame_encode_flush(IntPtr gfp, byte[] mp3, int mp3Size);
        [DllImport(Lame)] static extern int lame_close(IntPtr gfp);

        private Stream _out;
        private int _channels;
        private IntPtr _gfp;

        public Mp3Writer(Stream output, Mp3WriterConfig cfg)
        {
            _out = output;
            _channels = cfg.Format.nChannels;
            _gfp = lame_init();
            lame_set_in_samplerate(_gfp, cfg.Format.nSamplesPerSec);
            lame_set_num_channels(_gfp, _channels);
            if (lame_init_params(_gfp) < 0)
                throw new InvalidOperationException("lame_init_params failed");
            // Four MP3 frames of 1152 samples per channel.
            OptimalBufferSize = 4 * 1152 * cfg.Format.nBlockAlign;
        }

        public int OptimalBufferSize { get; private set; }

        public void Write(byte[] buffer, int index, int count)
        {
            short[] pcm = new short[count / 2];
            Buffer.BlockCopy(buffer, index, pcm, 0, pcm.Length * 2);
            int samples = pcm.Length / _channels;
            // lame's worst case: 1.25 x samples + 7200 bytes.
            byte[] mp3 = new byte[samples * 5 / 4 + 7200];
            int n = _channels == 2 ? lame_encode_buffer_interleaved(_gfp, pcm, samples, mp3, mp3.Length)
                                   : lame_encode_buffer(_gfp, pcm, pcm, samples, mp3, mp3.Length);
            if (n < 0)
                throw new IOException("lame_encode_buffer failed: " + n);
            _out.Write(mp3, 0, n);
        }

        public void Close()
        {
            byte[] mp3 = new byte[7200];
            int n = lame_encode_flush(_gfp, mp3, mp3.Length);
            if (n > 0)
                _out.Write(mp3, 0, n);
            lame_close(_gfp);
            _out.Close();
        }
    }
}
