/*
 * Runs a console radio player that reads text commands from standard input and plays one internet
 * stream at a time. Main parses each line and hands it to PlayRadio, StopRadio or SetVolume. These
 * share static fields holding the reader, volume stage and output device of the current stream.
 * The chosen volume is kept apart from them so it outlives any one stream.
 */
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

internal class Program
{
    /// <summary>
    /// Keys are the numbers users type after "play"; PlayRadio rejects any number not listed here.
    /// </summary>
    private static readonly Dictionary<int, string> stationUrls = new Dictionary<int, string>
    {
        { 1, "https://rozhlas.stream/radiozurnal_aac_128.aac" },          // Český rozhlas Radiožurnál
        { 2, "https://rozhlas.stream/plus_aac_128.aac" },                 // Český rozhlas Plus
        { 3, "https://playerservices.streamtheworld.com/api/livestream-redirect/EVROPA2.mp3" }, // Evropa 2
        { 4, "http://icecast1.play.cz/impuls128.mp3" },                   // Impuls
        { 5, "https://stream.rcs.revma.com/asn0cmvb938uv" },              // Rádio Z
        { 6, "http://icecast4.play.cz/country128.mp3" }                   // Country Radio
    };
    
    
    private static WaveOutEvent? outputDevice;
    private static MediaFoundationReader? audioStream;
    private static VolumeSampleProvider? volumeProvider;
    /// <summary>
    /// Stays set between streams and is applied to each new one, so volume can be chosen before
    /// playing.
    /// </summary>
    private static float currentVolume = 1.0f;
    /// <summary>
    /// Becomes true only after playback has started; StopRadio checks it before releasing anything.
    /// </summary>
    private static bool isPlaying = false;

    static async Task Main(string[] args)
    {
        Console.WriteLine("▶️ RadioPlayerApp spuštěno. Čekám na příkazy...");

        while (true)
        {
            var input = await Console.In.ReadLineAsync();
            // End of input stops the radio and ends the program; reading on would only give null.
            if (input == null) { StopRadio(); return; }

            // Extra spaces are dropped, so "  play   3 " yields just "play" and "3".
            var parts = input.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) continue;

            // Lowercasing lets "PLAY" or "Exit" match the cases below.
            var command = parts[0].ToLowerInvariant();

            switch (command)
            {
                case "play":
                    // Tokens after the number are ignored, so "play 3 x" still plays station 3.
                    if (parts.Length >= 2 && int.TryParse(parts[1], out int station))
                        PlayRadio(station);
                    else
                        Console.WriteLine("❗ Usage: play <station_number>");
                    break;
                case "stop":
                    StopRadio();
                    break;
                case "volume":
                    // Parsing follows the current culture's number format, which decides whether a
                    // decimal point or comma is accepted.
                    if (parts.Length >= 2 && float.TryParse(parts[1], out float vol))
                        SetVolume(vol);
                    else
                        Console.WriteLine("❗ Usage: volume <0.0 - 1.0>");
                    break;
                case "exit":
                    StopRadio();
                    Console.WriteLine("👋 Ukončuji RadioPlayerApp...");
                    return;
                default:
                    Console.WriteLine("❗ Neznámý příkaz: " + command);
                    break;
            }
        }
    }

    private static void PlayRadio(int stationNumber)
    {
        
        if (!stationUrls.TryGetValue(stationNumber, out var url))
        {
            Console.WriteLine($"❗ Stanice {stationNumber} neexistuje.");
            return;
        }

        // Releases any current stream first, so only one station plays at a time.
        StopRadio();

        try
        {
            audioStream = new MediaFoundationReader(url);
            // The stream's samples pass through this volume stage, which starts at the stored
            // volume.
            volumeProvider = new VolumeSampleProvider(audioStream.ToSampleProvider()) { Volume = currentVolume };
            outputDevice = new WaveOutEvent();
            outputDevice.Init(volumeProvider);
            outputDevice.Play();
            isPlaying = true;
            Console.WriteLine($"🎶 Přehrávám stanici {stationNumber}: {url}");
        }
        catch (Exception ex)
        {
            // On failure the error is only reported and isPlaying stays false.
            Console.WriteLine("❌ Chyba při přehrávání: " + ex.Message);
        }
    }

    private static void StopRadio()
    {
        if (isPlaying)
        {
            try
            {
                // Playback is stopped before the reader and device are disposed.
                outputDevice?.Stop();
                audioStream?.Dispose();
                outputDevice?.Dispose();
            }
            catch { }

            audioStream = null;
            outputDevice = null;
            volumeProvider = null;
            isPlaying = false;
            Console.WriteLine("⏹ Rádio zastaveno.");
        }
    }

    private static void SetVolume(float volume)
    {
        // Out-of-range input is clamped: 1.5 becomes 1 (shown as 100%) and -0.2 becomes 0.
        currentVolume = Math.Clamp(volume, 0f, 1f);
        // A null volume stage means nothing is playing; the stored value is used by the next
        // PlayRadio.
        if (volumeProvider != null)
        {
            volumeProvider.Volume = currentVolume;
            Console.WriteLine($"🔊 Hlasitost nastavena na {currentVolume * 100}%");
        }
        else
        {
            Console.WriteLine($"🔊 Hlasitost nastavena na {currentVolume * 100}%, ale rádio zatím nehraje.");
        }
    }
}
