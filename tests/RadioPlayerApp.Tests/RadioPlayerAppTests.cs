/*
 * Drives the console radio player end to end: each test feeds command lines to the program's entry
 * point through redirected standard input, then compares every non-empty output line. Station
 * streams either come from ServeMp3, a local server that sends a short silent MP3 on each
 * connection, or go to ClosedPort, where nothing listens and playback fails. Proxy, culture and
 * console are process-wide, and each Run sets all three afresh.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;

namespace RadioPlayerApp.Tests;

public class RadioPlayerAppTests
{
    private const string Start = "▶️ RadioPlayerApp spuštěno. Čekám na příkazy...";
    private const string Playing4 = "🎶 Přehrávám stanici 4: http://icecast1.play.cz/impuls128.mp3";
    private const string Stopped = "⏹ Rádio zastaveno.";
    private const string End = "👋 Ukončuji RadioPlayerApp...";

    // Runs Main on the input lines; the station streams are fetched through a proxy on this machine.
    private static string[] Run(int proxyPort, params string[] input)
    {
        WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", proxyPort);
        // With the invariant culture, parsing "1.5" or "-0.2" and formatting the percentages don't
        // depend on the machine's culture.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        var output = new StringWriter();
        Console.SetOut(output);
        Console.SetIn(new StringReader(string.Join("\n", input) + "\n"));
        var main = Type.GetType("Program, RadioPlayerApp")!.GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic)!;
        // Task.Run unwraps the Task that Main returns, so Wait covers the whole asynchronous run.
        // Past 20 s the assertion fails instead of hanging the test run.
        Assert.True(Task.Run(() => (Task)main.Invoke(null, [Array.Empty<string>()])!).Wait(TimeSpan.FromSeconds(20)), "Main did not return");
        // Removing empty entries drops the blank piece after the last newline, so the arrays below
        // hold only printed lines.
        return output.ToString().Split(['\n'], StringSplitOptions.RemoveEmptyEntries);
    }

    // Answers every request with ~2.6 s of silent MP3 (MPEG-1 Layer III frames, 128 kbit/s, 44.1 kHz, mono).
    private static int ServeMp3()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        _ = Task.Run(async () =>
        {
            // Only the four header bytes are set and the rest of each frame stays zero.
            var frame = new byte[417];
            (frame[0], frame[1], frame[2], frame[3]) = (0xFF, 0xFB, 0x90, 0xC0);
            byte[] head = Encoding.ASCII.GetBytes("HTTP/1.0 200 OK\r\nContent-Type: audio/mpeg\r\n\r\n");
            while (true)
            {
                using var client = await listener.AcceptTcpClientAsync();
                var stream = client.GetStream();
                var request = new StreamReader(stream);
                // The request's header lines are read and dropped up to the blank line. A closed
                // connection also ends this loop, through null.
                while (!string.IsNullOrEmpty(await request.ReadLineAsync())) { }
                await stream.WriteAsync(head, 0, head.Length);
                // After 100 frames the using disposes the client and closes the connection, so
                // each stream ends by itself. Clients are served one at a time.
                for (int i = 0; i < 100; i++)
                    await stream.WriteAsync(frame, 0, frame.Length);
            }
        });
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    /// <summary>
    /// Binds a free port and releases it at once, leaving a port that nothing listens on, so a
    /// connection to it fails.
    /// </summary>
    private static int ClosedPort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        listener.Stop();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    [Fact]
    public void Play_starts_the_station_after_stopping_the_one_playing_and_exit_stops_it()
    {
        // Commands match regardless of case and extra spaces. The second play prints Stopped
        // before starting again, exit stops the playing station, and the play after exit is never
        // read.
        Assert.Equal([Start, Playing4, Stopped, Playing4, Stopped, End], Run(ServeMp3(), "play 4", "PLAY   4", "exit", "play 4"));
    }

    [Fact]
    public void Play_reports_a_missing_number_an_unknown_station_and_a_stream_that_fails()
    {
        string[] lines = Run(ClosedPort(), "play", "play x", "play 7", "play 1", "stop", "exit");

        Assert.StartsWith("❌ Chyba při přehrávání: ", lines[4]);
        lines[4] = "❌";
        Assert.Equal([Start, "❗ Usage: play <station_number>", "❗ Usage: play <station_number>", "❗ Stanice 7 neexistuje.", "❌", End], lines);
    }

    [Fact]
    public void Stop_stops_a_playing_station_and_says_nothing_when_none_plays()
    {
        Assert.Equal([Start, Playing4, Stopped, End], Run(ServeMp3(), "stop", "play 4", "stop", "stop", "exit"));
    }

    [Fact]
    public void Volume_is_clamped_and_set_before_during_and_after_playback()
    {
        // 1.5 and -0.2 are clamped to 100% and 0%. The "not playing yet" suffix appears only while
        // no station plays.
        Assert.Equal(
            [Start, "❗ Usage: volume <0.0 - 1.0>", "🔊 Hlasitost nastavena na 100%, ale rádio zatím nehraje.", Playing4,
             "🔊 Hlasitost nastavena na 0%", Stopped, "🔊 Hlasitost nastavena na 50%, ale rádio zatím nehraje.", End],
            Run(ServeMp3(), "volume", "volume 1.5", "play 4", "volume -0.2", "stop", "volume 0.5", "exit"));
    }

    [Fact]
    public void Unknown_command_is_named_and_the_end_of_input_ends_the_program()
    {
        // The blank line is skipped, and only the first word of "Foo bar" is named, in lower case.
        // When input runs out, Main returns without the farewell line.
        Assert.Equal([Start, "❗ Neznámý příkaz: foo"], Run(ClosedPort(), "  ", "Foo bar"));
    }
}
