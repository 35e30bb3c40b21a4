// Stand-in for the GTAPIASM SIP/RTP telephony SDK: its file helpers. GTEncode stores recordings
// gzip-compressed (a reversible encoding of its own); GTWav reads and writes the WAV files the
// stand-in plays, records and converts (G.711 mu-law/A-law to 16-bit PCM); recordings named .mp3
// are written as MP3.
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Yeti.MMedia.Mp3;

namespace GTAPIASM
{
    public static class GTEncode
    {
        public static bool FileEncode(string src, string dst) => Copy(src, dst, true);
        public static bool FileDecode(string src, string dst) => Copy(src, dst, false);

        private static bool Copy(string src, string dst, bool encode)
        {
            try
            {
                using (FileStream i = File.OpenRead(src))
                using (FileStream o = File.Create(dst))
                {
                    if (encode)
                        using (GZipStream z = new GZipStream(o, CompressionMode.Compress))
                            i.CopyTo(z);
                    else
                        using (GZipStream z = new GZipStream(i, CompressionMode.Decompress))
                            z.CopyTo(o);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    internal class GTWav
    {
        public int format, channels, rate, byteRate, bits;
        public long dataPos, dataLen;

        // The fmt and data chunks of a WAV file; null when it is missing or no WAV file
        public static GTWav Open(string path)
        {
            try
            {
                using (BinaryReader r = new BinaryReader(File.OpenRead(path)))
                {
                    Stream s = r.BaseStream;
                    GTWav w = null;
                    if (Encoding.ASCII.GetString(r.ReadBytes(4)) != "RIFF" || r.ReadInt32() < 0 || Encoding.ASCII.GetString(r.ReadBytes(4)) != "WAVE")
                        return null;
                    while (s.Position + 8 <= s.Length)
                    {
                        string id = Encoding.ASCII.GetString(r.ReadBytes(4));
                        long size = r.ReadUInt32(), next = s.Position + size + (size & 1);
                        if (id == "data")
                        {
                            if (w != null)
                            {
                                w.dataPos = s.Position;
                                w.dataLen = Math.Min(size, s.Length - s.Position);
                            }
                            return w != null && w.byteRate > 0 ? w : null;
                        }
                        if (id == "fmt ")
                        {
                            w = new GTWav { format = r.ReadUInt16(), channels = r.ReadInt16(), rate = r.ReadInt32(), byteRate = r.ReadInt32() };
                            r.ReadInt16();      // block align
                            w.bits = r.ReadInt16();
                        }
                        s.Position = next;
                    }
                }
            }
            catch (Exception) { }
            return null;
        }

        // How long the file plays: 0 when it is missing or no WAV file
        public static double Millis(string path)
        {
            GTWav w = Open(path);
            return w == null ? 0 : w.dataLen * 1000.0 / w.byteRate;
        }

        // A mu-law (7) or A-law (6) WAV file to 16-bit PCM; 0 for any other file
        public static int ToPCM(string src, string dst)
        {
            GTWav w = Open(src);
            if (w == null || (w.format != 6 && w.format != 7) || w.bits != 8)
                return 0;
            try
            {
                byte[] all = File.ReadAllBytes(src);
                using (BinaryWriter o = new BinaryWriter(File.Create(dst)))
                {
                    Header(o, 1, w.channels, w.rate, 16, (int)w.dataLen * 2);
                    for (long n = w.dataPos; n < w.dataPos + w.dataLen; n++)
                        o.Write(w.format == 7 ? ULaw(all[n]) : ALaw(all[n]));
                }
                return 1;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        // A mu-law 8 kHz mono file of ms milliseconds of silence; an MP3 file (through the MP3
        // writer, from 16-bit PCM) when the name ends in .mp3
        public static bool WriteSilence(string path, double ms)
        {
            int n = (int)(ms * 8) & ~1;
            byte[] chunk = Enumerable.Repeat((byte)0xFF, 8000).ToArray();     // mu-law silence
            try
            {
                if (path.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase))
                {
                    Mp3Writer mp3 = new Mp3Writer(File.Create(path), new Mp3WriterConfig(new WaveLib.WaveFormat { wFormatTag = 1, nChannels = 1, nSamplesPerSec = 8000, nAvgBytesPerSec = 16000, nBlockAlign = 2, wBitsPerSample = 16 }));
                    byte[] pcm = new byte[16000];
                    for (int left = n; left > 0; left -= 8000)
                        mp3.Write(pcm, 0, Math.Min(left, 8000) * 2);
                    mp3.Close();
                    return true;
                }
                using (BinaryWriter o = new BinaryWriter(File.Create(path)))
                {
                    Header(o, 7, 1, 8000, 8, n);
                    for (int left = n; left > 0; left -= chunk.Length)
                        o.Write(chunk, 0, Math.Min(left, chunk.Length));
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        // RIFF header; a non-PCM format gets the 18-byte fmt chunk and a fact chunk
        private static void Header(BinaryWriter o, short format, int channels, int rate, short bits, int dataLen)
        {
            bool pcm = format == 1;
            short align = (short)(channels * bits / 8);
            o.Write(Encoding.ASCII.GetBytes("RIFF"));
            o.Write((pcm ? 36 : 50) + dataLen);
            o.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            o.Write(pcm ? 16 : 18);
            o.Write(format);
            o.Write((short)channels);
            o.Write(rate);
            o.Write(rate * align);
            o.Write(align);
            o.Write(bits);
            if (!pcm)
            {
                o.Write((short)0);
                o.Write(Encoding.ASCII.GetBytes("fact"));
                o.Write(4);
                o.Write(dataLen / align);
            }
            o.Write(Encoding.ASCII.GetBytes("data"));
            o.Write(dataLen);
        }

        // G.711 decoding
        private static short ULaw(byte b)
        {
            int u = ~b & 0xFF, t = (((u & 0x0F) << 3) + 0x84) << ((u & 0x70) >> 4);
            return (short)((u & 0x80) != 0 ? 0x84 - t : t - 0x84);
        }

        private static short ALaw(byte b)
        {
            int a = b ^ 0x55, seg = (a & 0x70) >> 4, t = (a & 0x0F) << 4;
            t = seg == 0 ? t + 8 : (t + 0x108) << (seg - 1);
            return (short)((a & 0x80) != 0 ? t : -t);
        }
    }
}
