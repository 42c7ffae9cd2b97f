/*
 * Plays an internet radio stream through NAudio, chosen by a float station number from a fixed
 * table. The constructor resolves the number to a URL and creates the output device. ControlRadio
 * then starts playback by chaining a stream reader, a volume stage and the device, or stops it.
 * The volume is kept in a field so it carries over when playback restarts. Changing station stops
 * playback and only swaps the URL, so ControlRadio(1) must follow to hear it.
 */
using System;
using System.Collections.Generic;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

public class RadioPlayer : IDisposable
{
    /// <summary>
    /// Keys are floats, so only an exact value such as 3f finds a URL; 3.5f matches nothing.
    /// </summary>
    private static readonly Dictionary<float, string> stationUrls = new Dictionary<float, string>
{
    { 1, "https://rozhlas.stream/radiozurnal_aac_128.aac" },
    { 2, "https://rozhlas.stream/plus_aac_128.aac" },
    { 3, "https://playerservices.streamtheworld.com/api/livestream-redirect/EVROPA2.mp3" },
    { 4, "http://icecast1.play.cz/impuls128.mp3" },
    { 5, "https://stream.rcs.revma.com/asn0cmvb938uv" }, 
    { 6, "http://icecast4.play.cz/country128.mp3" } 
};


    public RadioPlayer(float stationNumber)
    {
        if (stationUrls.TryGetValue(stationNumber, out string url))
        {
            currentRadioUrl = url;
            currentChannel = stationNumber;
        }
        else
        {
            // An unknown number throws here, while SetRadioChannel only prints a message for the
            // same case.
            throw new ArgumentException($"Stanice s číslem {stationNumber} neexistuje.");
        }

        outputDevice = new WaveOutEvent();
    }

    private string? currentRadioUrl;
    private WaveOutEvent? outputDevice;
    private MediaFoundationReader? audioStream; 
    private VolumeSampleProvider? volumeProvider;
    private float currentChannel = -1f;
    private bool isPlaying = false;
    private bool disposed = false;
    private float currentVolume = 1.0f;

    /// <summary>
    /// 1 starts and 0 stops; any other value, or a request matching the current state, only prints
    /// a message.
    /// </summary>
    public void ControlRadio(float play)
    {
        if (play == 1)
        {
            if (!isPlaying)
                PlayRadio();
            else
                Console.WriteLine("Rádio už hraje.");
        }
        else if (play == 0)
        {
            if (isPlaying)
                StopRadio();
            else
                Console.WriteLine("Rádio není spuštěno.");
        }
        else
        {
            Console.WriteLine("Neplatná hodnota pro play. Použijte 1 pro spuštění nebo 0 pro zastavení.");
        }
    }

    private void PlayRadio()
    {
        try
        {
            // Each start opens a new reader on the stored URL; if opening or Init fails, the error
            // is printed and isPlaying stays false.
            audioStream = new MediaFoundationReader(currentRadioUrl);
            // The initial volume is copied from currentVolume, so a level set while stopped takes
            // effect here.
            volumeProvider = new VolumeSampleProvider(audioStream.ToSampleProvider()) { Volume = currentVolume };
            outputDevice.Init(volumeProvider);
            outputDevice.Play();
            isPlaying = true;
            Console.WriteLine("Rádio se přehrává: " + currentRadioUrl);
        }
        catch (Exception ex)
        {
            Console.WriteLine("Chyba při přehrávání rádia: " + ex.Message);
        }
    }

    private void StopRadio()
    {
        try
        {
            outputDevice.Stop();
            audioStream?.Dispose();
            audioStream = null;
            isPlaying = false;
            Console.WriteLine("Rádio bylo zastaveno.");
        }
        catch (Exception ex)
        {
            Console.WriteLine("Chyba při zastavení rádia: " + ex.Message);
        }
    }

    public void SetVolume(float volume)
    {
        // For example, 1.5 becomes 1 and prints 100%, and -0.2 becomes 0.
        currentVolume = Math.Clamp(volume, 0f, 1f);
        if (volumeProvider != null)
        {
            volumeProvider.Volume = currentVolume;
        }
        Console.WriteLine($"Hlasitost nastavena na {currentVolume * 100f}%");
    }

    public void SetRadioChannel(float stationNumber)
    {
        // Exact float comparison; asking for the current station changes nothing.
        if (currentChannel != stationNumber)
        {
            if (stationUrls.TryGetValue(stationNumber, out string newUrl))
            {
                if (isPlaying)
                    StopRadio();

                currentChannel = stationNumber;
                currentRadioUrl = newUrl;
                Console.WriteLine($"Stanice byla změněna na {stationNumber}: {currentRadioUrl}");
            }
            else
            {
                Console.WriteLine($"Stanice s číslem {stationNumber} neexistuje.");
            }
        }
        else
        {
            Console.WriteLine($"Stanice {stationNumber} už je aktuálně nastavena.");
        }
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (!disposed)
        {
            // Only the explicit Dispose path releases the stream and device; the finalizer path
            // just sets the flag.
            if (disposing)
            {
                audioStream?.Dispose();
                outputDevice?.Dispose();
            }
            // The flag makes repeated Dispose calls do nothing.
            disposed = true;
        }
    }

    ~RadioPlayer()
    {
        Dispose(false);
    }
}
