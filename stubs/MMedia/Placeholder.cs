// PLACEHOLDER (skeleton): surface of the Yeti.MMedia / WaveLib stand-ins.
using System;
using System.IO;
namespace WaveLib
{
    public class WaveFormat { }
    public class WaveStream : Stream
    {
        public WaveStream(string fileName) { throw new NotImplementedException(); }
        public WaveFormat Format { get { throw new NotImplementedException(); } }
        public override bool CanRead => true; public override bool CanSeek => false; public override bool CanWrite => false;
        public override long Length => 0; public override long Position { get; set; }
        public override void Flush() { }
        public override int Read(byte[] buffer, int offset, int count) { throw new NotImplementedException(); }
        public override long Seek(long offset, SeekOrigin origin) { throw new NotImplementedException(); }
        public override void SetLength(long value) { throw new NotImplementedException(); }
        public override void Write(byte[] buffer, int offset, int count) { throw new NotImplementedException(); }
    }
}
namespace Yeti.MMedia { }
namespace Yeti.MMedia.Mp3
{
    public class Mp3WriterConfig { public Mp3WriterConfig(WaveLib.WaveFormat f) { throw new NotImplementedException(); } }
    public class Mp3Writer
    {
        public Mp3Writer(Stream output, Mp3WriterConfig cfg) { throw new NotImplementedException(); }
        public int OptimalBufferSize => 0;
        public void Write(byte[] buffer, int index, int count) { throw new NotImplementedException(); }
        public void Close() { throw new NotImplementedException(); }
    }
}
