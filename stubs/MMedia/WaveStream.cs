// STAND-IN for WaveLib's WaveStream/WaveFormat (the RIFF/WAV reader the MP3 encoding reads from):
// only the members SIPPBXWavWorkProcess calls, a real reader of the file's fmt and data chunks.
using System;
using System.IO;
using System.Text;

namespace WaveLib
{
    public class WaveFormat
    {
        public short wFormatTag;
        public short nChannels;
        public int nSamplesPerSec;
        public int nAvgBytesPerSec;
        public short nBlockAlign;
        public short wBitsPerSample;
    }

    public class WaveStream
    {
        private FileStream _file;
        private WaveFormat _format;
        private long _dataLeft;

        public WaveStream(string fileName)
        {
            _file = new FileStream(fileName, FileMode.Open, FileAccess.Read);
            BinaryReader r = new BinaryReader(_file);
            if (Encoding.ASCII.GetString(r.ReadBytes(4)) != "RIFF")
                throw new InvalidDataException(fileName + " is not a RIFF file");
            r.ReadInt32();
            if (Encoding.ASCII.GetString(r.ReadBytes(4)) != "WAVE")
                throw new InvalidDataException(fileName + " is not a WAVE file");
            // Chunks are walked until "data"; their bodies are padded to an even length.
            while (true)
            {
                string id = Encoding.ASCII.GetString(r.ReadBytes(4));
                long size = r.ReadUInt32();
                if (id == "data")
                {
                    _dataLeft = size;
                    break;
                }
                long next = _file.Position + size + (size & 1);
                if (id == "fmt ")
                {
                    _format = new WaveFormat();
                    _format.wFormatTag = r.ReadInt16();
                    _format.nChannels = r.ReadInt16();
                    _format.nSamplesPerSec = r.ReadInt32();
                    _format.nAvgBytesPerSec = r.ReadInt32();
                    _format.nBlockAlign = r.ReadInt16();
                    _format.wBitsPerSample = r.ReadInt16();
                }
                _file.Position = next;
            }
            if (_format == null)
                throw new InvalidDataException(fileName + " has no fmt chunk");
        }

        public WaveFormat Format
        {
            get { return _format; }
        }

        /// <summary>
        /// Reads the sample bytes of the data chunk; 0 at its end.
        /// </summary>
        public int Read(byte[] buffer, int offset, int count)
        {
            int n = _file.Read(buffer, offset, (int)Math.Min(count, _dataLeft));
            _dataLeft -= n;
            return n;
        }

        public void Close()
        {
            _file.Close();
        }
    }
}
