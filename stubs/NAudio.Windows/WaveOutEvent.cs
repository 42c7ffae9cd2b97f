// Stands in for NAudio's WaveOutEvent, the winmm.dll wave output device. There is no sound device
// here: a playback thread pulls the samples from the provider at real-time pace, so volume and stop
// act on a live stream, and when NAUDIO_OUTPUT_WAV names a file it also records what it played there
// as WAV. The recording is shared by all devices of the process: a Play to the same file in the same
// format adds to its end, another file or format starts it anew.
using System.Diagnostics;
using NAudio.Wave.SampleProviders;

namespace NAudio.Wave
{
    public class WaveOutEvent : IDisposable
    {
        private static readonly object recordingLock = new object();
        private static WaveFileWriter? recording;
        private static string? recordingPath;

        private readonly SynchronizationContext? syncContext = SynchronizationContext.Current;
        private IWaveProvider? waveProvider;
        private Thread? playbackThread;
        private volatile bool playing;

        // Buffering of the device; kept for callers, the stand-in's thread pulls 100 ms at a time.
        public int DesiredLatency { get; set; } = 300;

        public int NumberOfBuffers { get; set; } = 2;

        // Raised when playback ends: the source ran out, failed (Exception set) or Stop was called.
        public event EventHandler<StoppedEventArgs>? PlaybackStopped;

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
            if (playbackThread != Thread.CurrentThread)
                playbackThread?.Join();
            playbackThread = null;
        }

        public void Dispose() => Stop();

        private static WaveFileWriter? OpenRecording(WaveFormat format)
        {
            string? path = Environment.GetEnvironmentVariable("NAUDIO_OUTPUT_WAV");
            lock (recordingLock)
            {
                if (recording != null && (path != recordingPath || !recording.WaveFormat.Equals(format)))
                {
                    recording.Dispose();
                    recording = null;
                }
                if (recording == null && !string.IsNullOrEmpty(path))
                {
                    recording = new WaveFileWriter(new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read), format);
                    recordingPath = path;
                }
                return recording;
            }
        }

        private void PlaybackThread()
        {
            WaveFormat format = waveProvider!.WaveFormat;
            // 100 ms per read, whole sample frames.
            var buffer = new byte[format.AverageBytesPerSecond / 10 / format.BlockAlign * format.BlockAlign];
            WaveFileWriter? writer = OpenRecording(format);
            var clock = Stopwatch.StartNew();
            long played = 0;
            Exception? error = null;
            try
            {
                while (playing)
                {
                    int read = waveProvider.Read(buffer, 0, buffer.Length);
                    // The end of the source ends playback, as on the device.
                    if (read == 0)
                        break;
                    lock (recordingLock)
                    {
                        // Flushing keeps the header current, so the file can be read at any time.
                        if (writer != null && writer == recording)
                        {
                            writer.Write(buffer, 0, read);
                            writer.Flush();
                        }
                    }
                    played += read;
                    TimeSpan ahead = TimeSpan.FromSeconds((double)played / format.AverageBytesPerSecond) - clock.Elapsed;
                    if (ahead > TimeSpan.Zero)
                        Thread.Sleep(ahead);
                }
            }
            catch (Exception exception)
            {
                // A source that fails (a dropped stream) ends playback instead of the process.
                error = exception;
            }
            playing = false;
            var stopped = new StoppedEventArgs(error);
            if (syncContext == null)
                PlaybackStopped?.Invoke(this, stopped);
            else
                syncContext.Post(_ => PlaybackStopped?.Invoke(this, stopped), null);
        }
    }
}
