using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using SIPPBXv3;
using Xunit;

namespace SIPPBX.Tests
{
    // The audio converter as SIPPBX.StartManager starts it, fed with mu-law recordings made here;
    // jobs are queued through processAudioFormatAndEncode, as the CDR queues queue them.
    public class WavWorkTests : IDisposable
    {
        readonly string _dir = Path.Combine(Path.GetTempPath(), "wavwork-" + Guid.NewGuid().ToString("N"));
        readonly SIPPBXv3.SIPPBX _pbx = new SIPPBXv3.SIPPBX();
        readonly GTSIPPBXEnv _env = new GTSIPPBXEnv();

        public WavWorkTests()
        {
            Directory.CreateDirectory(Path.Combine(_dir, "temp"));
            _pbx.pbx_dir = _dir;
            _env.Initialize(1, 0, Path.Combine(_dir, "trace.log"), 4);
            _env.pbx = _pbx;
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            _pbx.sip_set.managerPort = (ushort)((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            _pbx.StartManager(_env);
            // The code starts sox.exe from Application.StartupPath, which in tests is the test
            // host's folder, not this one where the build put the launcher.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sox.exe"), Path.Combine(System.Windows.Forms.Application.StartupPath, "sox.exe"), true);
        }

        public void Dispose()
        {
            _pbx.StopManager();
            _env.Release();
        }

        // A path as the program makes them (record_dir + "\\" ...), mapped by MONO_IOMAP.
        string P(string name)
        {
            return _dir + "\\" + name;
        }

        string Recording(string name, int dataBytes)
        {
            string fn = P(name);
            using (BinaryWriter w = new BinaryWriter(File.Create(fn)))
            {
                w.Write(Encoding.ASCII.GetBytes("RIFF"));
                w.Write(36 + dataBytes);
                w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
                w.Write(16); w.Write((short)7); w.Write((short)1); w.Write(8000); w.Write(8000); w.Write((short)1); w.Write((short)8);
                w.Write(Encoding.ASCII.GetBytes("data"));
                w.Write(dataBytes);
                for (int i = 0; i < dataBytes; i++)
                    w.Write((byte)(0x80 + i % 50));
            }
            return fn;
        }

        string Log()
        {
            using (StreamReader r = new StreamReader(new FileStream(Path.Combine(_dir, "trace.log"), FileMode.OpenOrCreate, FileAccess.Read, FileShare.ReadWrite)))
                return r.ReadToEnd();
        }

        static void WaitUntil(Func<bool> done)
        {
            for (int i = 0; i < 300 && !done(); i++)
                Thread.Sleep(100);
            Assert.True(done());
        }

        static short Int16At(string fn, int pos)
        {
            return BitConverter.ToInt16(File.ReadAllBytes(fn), pos);
        }

        [Fact]
        public void RecordingBecomesTheFileTheSettingsAsk()
        {
            string a = Recording("a.wav", 8000), b = Recording("b.wav", 8000), c = Recording("c.wav", 800);
            byte[] recorded = File.ReadAllBytes(a);
            _pbx.wav_work.AddJob(c, 0, 0);
            // sox runs under an account once one is set
            _pbx.wav_work.UserName = Environment.UserName;
            _pbx.wav_work.Password = new NetworkCredential("", "pw").SecurePassword;
            _pbx.AudioFormat = (int)RECORD_AUDIO_FORMAT.WAV_FORMAT; _pbx.AudioEncode = 1;
            string wzp = _pbx.processAudioFormatAndEncode(a, true);
            _pbx.AudioFormat = 2; _pbx.AudioEncode = 0;
            string gsm = _pbx.processAudioFormatAndEncode(b, true);
            WaitUntil(() => !File.Exists(a) && !File.Exists(b));

            Assert.Equal(P("a.wzp"), wzp);
            Assert.True(GTAPIASM.GTEncode.FileDecode(wzp, P("a2.wav")));
            Assert.Equal(recorded, File.ReadAllBytes(P("a2.wav")));
            Assert.Equal(P("b_gsm.wav"), gsm);
            Assert.Equal(0x31, Int16At(gsm, 20)); // WAVE_FORMAT_GSM610, written by sox
            Assert.True(File.Exists(c)); // a plain WAV job keeps its recording
        }

        [Fact]
        public void Mp3JobTurnsTheRecordingToPcmThenEncodes()
        {
            string d = Recording("d.wav", 8000);
            _pbx.AudioFormat = (int)RECORD_AUDIO_FORMAT.MP3_FORMAT; _pbx.AudioEncode = 0;
            string mp3 = _pbx.processAudioFormatAndEncode(d, true);
            Assert.Equal(P("d.mp3"), mp3);
            if (Type.GetType("Mono.Runtime") == null)
            {
                WaitUntil(() => !File.Exists(d));
                Assert.True(File.Exists(mp3));
                return;
            }
            // Mono has no ACM codecs for NAudio's 16 kHz resample: the job stops there, logged.
            WaitUntil(() => Log().Contains("Msacm32"));
            Assert.Equal(1, Int16At(d, 20));
            Assert.Equal(16, Int16At(d, 34));
            Assert.False(File.Exists(mp3));
        }

        [Fact]
        public void MissingEmptyOrBrokenRecordingIsSkipped()
        {
            string missing = P("missing.wav");
            string empty = Recording("empty.wav", 0), good = Recording("good.wav", 800);
            // too short for a header, and a chunk size past the end or before the start
            File.WriteAllBytes(P("short.wav"), Encoding.ASCII.GetBytes("RIFF"));
            byte[] broken = Encoding.ASCII.GetBytes("RIFF\0\0\0\0WAVEJUNK\0\0\0\0" + new string(' ', 24));
            BitConverter.GetBytes(1000).CopyTo(broken, 16);
            File.WriteAllBytes(P("past.wav"), broken);
            BitConverter.GetBytes(-1000).CopyTo(broken, 16);
            File.WriteAllBytes(P("before.wav"), broken);
            _pbx.wav_work.AddJob(missing, 2, 0);
            _pbx.wav_work.AddJob(empty, 2, 0);
            foreach (string name in new[] { "short.wav", "past.wav", "before.wav" })
                _pbx.wav_work.AddJob(P(name), 2, 0);
            _pbx.wav_work.AddJob(good, 2, 0);
            WaitUntil(() => !File.Exists(good));

            Assert.True(File.Exists(P("good_gsm.wav")));
            Assert.False(File.Exists(P("missing_gsm.wav")));
            Assert.Contains(empty + " is not valid, as data trunk is 0!", Log());
            Assert.True(File.Exists(empty));
            Assert.False(File.Exists(P("empty_gsm.wav")));
        }
    }
}
