// Stands in for NAudio's MediaFoundationReader, the Windows Media Foundation decoder. It opens the
// file or URL it is given and decodes WAV with NAudio.Core and MP3 with NLayer; a stream neither can
// decode fails with the COMException Media Foundation gives for an unsupported byte stream type.
using System.Net;
using System.Runtime.InteropServices;
using NLayer;

namespace NAudio.Wave
{
    public class MediaFoundationReader : WaveStream
    {
        // MF_E_UNSUPPORTED_BYTESTREAM_TYPE
        private const int UnsupportedByteStreamType = unchecked((int)0xC00D36C4);

        private readonly Stream input;
        private readonly WaveFileReader? wave;
        private readonly MpegFile? mpeg;
        private readonly WaveFormat waveFormat;

        public MediaFoundationReader(string url)
        {
            input = File.Exists(url)
                ? File.OpenRead(url)
                : new ForwardStream(WebRequest.Create(url).GetResponse().GetResponseStream());
            try
            {
                // A WAV header is looked for only where the stream can go back; network streams are MP3.
                if (input.CanSeek)
                {
                    try
                    {
                        wave = new WaveFileReader(input);
                    }
                    catch (FormatException)
                    {
                        input.Position = 0;
                    }
                }
                if (wave == null)
                    mpeg = new MpegFile(input);
            }
            catch (Exception)
            {
                input.Dispose();
                throw new COMException("The byte stream type of the given URL is unsupported. (0xC00D36C4)", UnsupportedByteStreamType);
            }
            waveFormat = wave?.WaveFormat ?? WaveFormat.CreateIeeeFloatWaveFormat(mpeg!.SampleRate, mpeg.Channels);
        }

        public override WaveFormat WaveFormat => waveFormat;

        public override long Length => wave?.Length ?? mpeg!.Length;

        public override long Position
        {
            get => wave?.Position ?? mpeg!.Position;
            set
            {
                if (wave != null)
                    wave.Position = value;
                else
                    mpeg!.Position = value;
            }
        }

        public override int Read(byte[] buffer, int offset, int count) =>
            wave?.Read(buffer, offset, count) ?? mpeg!.ReadSamples(buffer, offset, count);

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                wave?.Dispose();
                mpeg?.Dispose();
                input.Dispose();
            }
            base.Dispose(disposing);
        }

        // A network stream read forward only, that tells how far it has read (NLayer asks).
        private sealed class ForwardStream : Stream
        {
            private readonly Stream source;
            private long position;

            public ForwardStream(Stream source) => this.source = source;

            public override bool CanRead => true;
            public override bool CanSeek => false;
            public override bool CanWrite => false;
            public override long Length => throw new NotSupportedException();
            public override long Position { get => position; set => throw new NotSupportedException(); }

            public override int Read(byte[] buffer, int offset, int count)
            {
                int read = source.Read(buffer, offset, count);
                position += read;
                return read;
            }

            public override void Flush() { }
            public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
            public override void SetLength(long value) => throw new NotSupportedException();
            public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

            protected override void Dispose(bool disposing)
            {
                if (disposing)
                    source.Dispose();
                base.Dispose(disposing);
            }
        }
    }
}
