// Stands in for NAudio's WaveOutEvent, the winmm.dll wave output device. There is no sound device
// here: a playback thread pulls the samples from the provider at real-time pace, so volume and stop
// act on a live stream, and when NAUDIO_OUTPUT_WAV names a file it also writes what it played there
// as WAV (each Play starts the file anew).
using System.Diagnostics;
using NAudio.Wave.SampleProviders;

namespace NAudio.Wave
{
    public class WaveOutEvent : IDisposable
    {
        private IWaveProvider? waveProvider;
        private Thread? playbackThread;
        private volatile bool playing;

        public void Init(ISampleProvider sampleProvider, bool convertTo16Bit = false)
        {
            waveProvider = convertTo16Bit
                ? new SampleToWaveProvider16(sampleProvider)
                : new SampleToWaveProvider(sampleProvider);
        }

        public void Play()
        {
            if (waveProvider == null)
                throw new InvalidOperationException("Must call Init first");
            if (playing)
                return;
            playing = true;
            playbackThread = new Thread(PlaybackThread) { IsBackground = true };
            playbackThread.Start();
        }

        public void Stop()
        {
            // Waits for the thread, so nothing reads the provider once Stop returns.
            playing = false;
            playbackThread?.Join();
            playbackThread = null;
        }

        public void Dispose() => Stop();

        private void PlaybackThread()
        {
            WaveFormat format = waveProvider!.WaveFormat;
            // 100 ms per read, whole sample frames.
            var buffer = new byte[format.AverageBytesPerSecond / 10 / format.BlockAlign * format.BlockAlign];
            string? wavPath = Environment.GetEnvironmentVariable("NAUDIO_OUTPUT_WAV");
            using var writer = string.IsNullOrEmpty(wavPath) ? null : new WaveFileWriter(wavPath, format);
            var clock = Stopwatch.StartNew();
            long played = 0;
            try
            {
                while (playing)
                {
                    int read = waveProvider.Read(buffer, 0, buffer.Length);
                    // The end of the source ends playback, as on the device.
                    if (read == 0)
                        break;
                    writer?.Write(buffer, 0, read);
                    played += read;
                    TimeSpan ahead = TimeSpan.FromSeconds((double)played / format.AverageBytesPerSecond) - clock.Elapsed;
                    if (ahead > TimeSpan.Zero)
                        Thread.Sleep(ahead);
                }
            }
            catch (Exception)
            {
                // A source that fails (a dropped stream) ends playback instead of the process.
            }
            playing = false;
        }
    }
}
