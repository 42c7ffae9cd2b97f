/*
 * Plays one of a fixed set of internet radio streams through NAudio, driven by a single
 * UpdateAsync entry point that applies the requested station, on/off flag and volume. A semaphore
 * serialises every transition, including the stop handler raised by the output device, while a
 * separate lock guards the playing flag and status text that GetState reads. Opening a stream runs
 * on the thread pool and may outlive one call: a slow open is left pending and picked up by a
 * later UpdateAsync, and failures push the next attempt back with a capped exponential delay. The
 * synchronous wrappers and Dispose block on the async methods.
 */
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using System.Collections.Generic;

namespace RalmeTo
{
    public sealed class RadioPlayer : IDisposable, IAsyncDisposable
    {
        /// <summary>
        /// Keys are the channel numbers NormalizeChannel accepts; any other rounded value falls
        /// back to channel 1, so this table must keep a key 1.
        /// </summary>
        private static readonly IReadOnlyDictionary<int, Station> Stations =
            new Dictionary<int, Station>
            {
                [1] = new(1, "Radiožurnál", "https://rozhlas.stream/radiozurnal_aac_128.aac"),
                [2] = new(2, "ČRo Plus", "https://rozhlas.stream/plus_aac_128.aac"),
                [3] = new(3, "Evropa 2", "https://playerservices.streamtheworld.com/api/livestream-redirect/EVROPA2.mp3"),
                [4] = new(4, "Rádio Impuls", "https://icecast1.play.cz/impuls128.mp3"),
                [5] = new(5, "Frekvence 1", "https://stream.rcs.revma.com/asn0cmvb938uv"),
                [6] = new(6, "Country Radio", "https://icecast4.play.cz/country128.mp3")
            };

        /// <summary>
        /// Held by UpdateAsync, the playback-stopped handler and DisposeAsync, so only one of them
        /// creates or tears down the device and reader at a time.
        /// </summary>
        private readonly SemaphoreSlim transitionGate = new(1, 1);
        /// <summary>
        /// Guards the isPlaying and status pair written by SetStatus, so GetState reads them
        /// together.
        /// </summary>
        private readonly object stateLock = new();

        private WaveOutEvent? outputDevice;
        private MediaFoundationReader? audioStream;
        private VolumeSampleProvider? volumeProvider;
        /// <summary>
        /// An open started on the thread pool that has not yet been consumed; pendingOpenChannel
        /// records which channel it was for, so a reader that finishes after a station change is
        /// disposed instead of played.
        /// </summary>
        private Task<MediaFoundationReader>? pendingOpenTask;
        private int pendingOpenChannel;

        private int currentChannel;
        private float currentVolume = 1.0f;
        private bool desiredPlaying;
        private bool isPlaying;
        /// <summary>
        /// True only inside StopCore, so a PlaybackStopped raised by that stop is not treated as a
        /// dropped connection.
        /// </summary>
        private bool stopping;
        private bool disposed;
        /// <summary>
        /// Drives the backoff in RegisterFailure; reset on a successful start or a station change.
        /// </summary>
        private int consecutiveFailures;
        private DateTimeOffset nextRetryAt = DateTimeOffset.MinValue;
        private string status = "Vypnuto";

        /// <summary>
        /// Station numbers are rounded and mapped as in NormalizeChannel; nothing is opened until
        /// UpdateAsync asks to play.
        /// </summary>
        public RadioPlayer(float stationNumber)
        {
            currentChannel = NormalizeChannel(stationNumber);
        }

        /// <summary>
        /// currentChannel is always a key of Stations because every write to it passes through
        /// NormalizeChannel, so this lookup cannot miss.
        /// </summary>
        internal RadioPlaybackState GetState()
        {
            lock (stateLock)
            {
                Station station = Stations[currentChannel];
                return new RadioPlaybackState(
                    currentChannel,
                    station.Name,
                    isPlaying,
                    currentVolume,
                    status);
            }
        }

        public async Task UpdateAsync(
            float stationNumber,
            bool play,
            float volume,
            CancellationToken cancellationToken = default)
        {
            // Checked before waiting so a disposed player fails fast; the check after the wait
            // covers disposal that happened while this call was queued.
            ObjectDisposedException.ThrowIf(disposed, this);

            int nextChannel = NormalizeChannel(stationNumber);
            float nextVolume = Math.Clamp(volume, 0f, 1f);

            await transitionGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            if (disposed)
            {
                // The gate may already be disposed once DisposeAsync has let go of it.
                try
                {
                    transitionGate.Release();
                }
                catch (ObjectDisposedException)
                {
                }
                ObjectDisposedException.ThrowIf(disposed, this);
            }
            try
            {
                bool channelChanged = nextChannel != currentChannel;
                desiredPlaying = play;
                currentVolume = nextVolume;

                // Volume is applied to a running stream at once, without restarting it.
                if (volumeProvider is not null)
                    volumeProvider.Volume = currentVolume;

                if (channelChanged)
                {
                    currentChannel = nextChannel;
                    // The old stream is torn down and the backoff cleared, so the new station is
                    // tried at once instead of waiting out the previous station's delay.
                    StopCore("Přepínám stanici");
                    consecutiveFailures = 0;
                    nextRetryAt = DateTimeOffset.MinValue;
                }

                if (!desiredPlaying)
                {
                    if (outputDevice is not null || audioStream is not null)
                        StopCore("Vypnuto");
                    else
                        SetStatus(false, "Vypnuto");
                    return;
                }

                // A pending open is rechecked on every call, even inside the backoff window, so a
                // finished slow open can be picked up; otherwise a new attempt waits until
                // nextRetryAt.
                if (!isPlaying &&
                    (pendingOpenTask is not null || DateTimeOffset.UtcNow >= nextRetryAt))
                {
                    await StartCoreAsync(cancellationToken).ConfigureAwait(false);
                }
            }
            finally
            {
                transitionGate.Release();
            }
        }

        /// <summary>
        /// Either consumes a completed pending open or starts a new one and waits up to 10 seconds
        /// for it; on success it publishes the reader, volume provider and output device, and
        /// anything not published is disposed in finally.
        /// </summary>
        private async Task StartCoreAsync(CancellationToken cancellationToken)
        {
            Station station = Stations[currentChannel];
            SetStatus(false, "Připojuji…");

            MediaFoundationReader? reader = null;
            WaveOutEvent? output = null;

            try
            {
                if (pendingOpenTask is not null)
                {
                    // An unfinished earlier open is not waited for again; a later UpdateAsync
                    // checks it.
                    if (!pendingOpenTask.IsCompleted)
                    {
                        SetStatus(false, "Čekám na odpověď rádia");
                        return;
                    }

                    Task<MediaFoundationReader> completedOpen = pendingOpenTask;
                    pendingOpenTask = null;

                    try
                    {
                        MediaFoundationReader completedReader = await completedOpen
                            .ConfigureAwait(false);
                        // The finished open may belong to a station chosen before a switch; its
                        // reader is discarded and a fresh open starts below.
                        if (pendingOpenChannel == currentChannel)
                            reader = completedReader;
                        else
                            completedReader.Dispose();
                    }
                    catch
                    {
                        RegisterFailure();
                        return;
                    }
                }

                if (reader is null)
                {
                    pendingOpenChannel = currentChannel;
                    pendingOpenTask = Task.Run(() => new MediaFoundationReader(station.Url));
                }

                // When reader is already set, this task is never awaited.
                Task<MediaFoundationReader> openTask = pendingOpenTask!;
                try
                {
                    if (reader is null)
                    {
                        // WaitAsync only stops waiting; on timeout or cancellation the open keeps
                        // running and stays in pendingOpenTask.
                        reader = await openTask
                            .WaitAsync(TimeSpan.FromSeconds(10), cancellationToken)
                            .ConfigureAwait(false);

                        if (ReferenceEquals(pendingOpenTask, openTask))
                            pendingOpenTask = null;
                    }
                }
                catch (TimeoutException)
                {
                    // A timeout is not counted as a failure; the open stays pending under a fixed
                    // 10-second delay.
                    nextRetryAt = DateTimeOffset.UtcNow.AddSeconds(10);
                    SetStatus(false, "Čekám na odpověď rádia");
                    return;
                }

                // The finally block disposes the reader if cancellation arrives after the open
                // succeeded.
                cancellationToken.ThrowIfCancellationRequested();

                var provider = new VolumeSampleProvider(reader.ToSampleProvider())
                {
                    Volume = currentVolume
                };

                // 240 ms of latency split across two buffers.
                output = new WaveOutEvent
                {
                    DesiredLatency = 240,
                    NumberOfBuffers = 2
                };
                // Subscribed before Init and Play so any stop is seen; unsubscribed again in
                // finally if this device is not published.
                output.PlaybackStopped += OutputDevice_PlaybackStoppedSafe;
                output.Init(provider, false);
                output.Play();

                // Publishing hands ownership to the fields; nulling the locals keeps finally from
                // disposing them.
                audioStream = reader;
                volumeProvider = provider;
                outputDevice = output;
                reader = null;
                output = null;
                consecutiveFailures = 0;
                nextRetryAt = DateTimeOffset.MinValue;
                SetStatus(true, station.Name);
            }
            catch (OperationCanceledException)
            {
                SetStatus(false, "Vypnuto");
                throw;
            }
            catch
            {
                // A failed open is over; left pending, the next call would count it again.
                if (pendingOpenTask is { IsFaulted: true })
                    pendingOpenTask = null;
                RegisterFailure();
            }
            finally
            {
                if (output is not null)
                {
                    output.PlaybackStopped -= OutputDevice_PlaybackStoppedSafe;
                    output.Dispose();
                }
                reader?.Dispose();
            }
        }

        /// <summary>
        /// Event handlers cannot be awaited, so the work is fire-and-forget;
        /// HandlePlaybackStoppedAsync catches its own exceptions.
        /// </summary>
        private void OutputDevice_PlaybackStoppedSafe(object? sender, StoppedEventArgs e)
        {
            _ = HandlePlaybackStoppedAsync(sender);
        }

        private async Task HandlePlaybackStoppedAsync(object? sender)
        {
            try
            {
                await transitionGate.WaitAsync().ConfigureAwait(false);
                try
                {
                    // Ignores stops caused by StopCore, by disposal, or by a device that a newer
                    // start has already replaced.
                    if (disposed || stopping || !ReferenceEquals(sender, outputDevice))
                        return;

                    // A stop while playing is still wanted is treated as a dropped connection: the
                    // backoff is set and a later UpdateAsync past nextRetryAt reconnects.
                    bool shouldReconnect = desiredPlaying;
                    StopCore(shouldReconnect ? "Spojení přerušeno" : "Vypnuto");
                    if (shouldReconnect)
                        RegisterFailure();
                }
                finally
                {
                    transitionGate.Release();
                }
            }
            catch (ObjectDisposedException)
            {
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Backoff doubles per failure and caps at 30 seconds: counts 1 to 5 give 2, 4, 8, 16 and
        /// 30 seconds, since 2^5 = 32 is clamped and the count stops at 5.
        /// </summary>
        private void RegisterFailure()
        {
            consecutiveFailures = Math.Min(consecutiveFailures + 1, 5);
            double delaySeconds = Math.Min(30, Math.Pow(2, consecutiveFailures));
            nextRetryAt = DateTimeOffset.UtcNow.AddSeconds(delaySeconds);
            SetStatus(false, $"Obnova za {delaySeconds:0} s");
        }

        /// <summary>
        /// Fields are cleared and the handler detached before Stop, so the device's own
        /// PlaybackStopped cannot trigger a reconnect; a failing Stop is swallowed, and the reader
        /// is still disposed and the status set.
        /// </summary>
        private void StopCore(string nextStatus)
        {
            stopping = true;
            WaveOutEvent? output = outputDevice;
            MediaFoundationReader? reader = audioStream;
            outputDevice = null;
            audioStream = null;
            volumeProvider = null;

            try
            {
                if (output is not null)
                {
                    output.PlaybackStopped -= OutputDevice_PlaybackStoppedSafe;
                    output.Stop();
                    output.Dispose();
                }
            }
            catch
            {
            }
            finally
            {
                reader?.Dispose();
                stopping = false;
                SetStatus(false, nextStatus);
            }
        }

        private void SetStatus(bool playing, string nextStatus)
        {
            lock (stateLock)
            {
                isPlaying = playing;
                status = nextStatus;
            }
        }

        /// <summary>
        /// Math.Round rounds midpoints to even: 2.4 and 2.5 give 2, 3.5 gives 4; 7 or -1 give 1.
        /// </summary>
        private static int NormalizeChannel(float channel)
        {
            int normalized = (int)Math.Round(channel);
            return Stations.ContainsKey(normalized) ? normalized : 1;
        }

        /// <summary>
        /// Values of 0.5 and above mean on; each wrapper passes the other two settings from the
        /// current fields, so it changes only its own.
        /// </summary>
        public void ControlRadio(float play) =>
            UpdateAsync(currentChannel, play >= 0.5f, currentVolume).GetAwaiter().GetResult();

        public void SetVolume(float volume) =>
            UpdateAsync(currentChannel, desiredPlaying, volume).GetAwaiter().GetResult();

        public void SetRadioChannel(float stationNumber) =>
            UpdateAsync(stationNumber, desiredPlaying, currentVolume).GetAwaiter().GetResult();

        public void Dispose() => DisposeAsync().AsTask().GetAwaiter().GetResult();

        /// <summary>
        /// Sets disposed before taking the gate so queued UpdateAsync calls bail out once they
        /// acquire it; the gate is then released and disposed, which is why UpdateAsync tolerates
        /// ObjectDisposedException on release.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            if (disposed)
                return;

            disposed = true;
            await transitionGate.WaitAsync().ConfigureAwait(false);
            try
            {
                desiredPlaying = false;
                StopCore("Vypnuto");

                Task<MediaFoundationReader>? openTask = pendingOpenTask;
                // A still-running open cannot be cancelled, so its reader is disposed when it
                // finishes; a faulted or cancelled open leaves nothing to dispose.
                if (openTask is null)
                    return;

                pendingOpenTask = null;
                _ = openTask.ContinueWith(
                    task =>
                    {
                        if (task.Status == TaskStatus.RanToCompletion)
                            task.Result.Dispose();
                    },
                    CancellationToken.None,
                    TaskContinuationOptions.ExecuteSynchronously,
                    TaskScheduler.Default);
            }
            finally
            {
                transitionGate.Release();
                transitionGate.Dispose();
            }
        }

        private sealed record Station(int Channel, string Name, string Url);
    }
}
