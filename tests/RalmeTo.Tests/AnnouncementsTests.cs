/*
 * Checks the stop announcements, the bus radio and the timetable lookup, mostly by opening the
 * main menu and steering it through a JSON state file. Each test instance gets its own temporary
 * folder, points the app at it through omsi-path.txt, and names the state and trace files in
 * environment variables; Dispose undoes all of this. A test edits Vars or Strings, calls Save,
 * then waits for a trace line, the radio label or a WAV recording whose path is set per step.
 * Piece writes clicks of distinct lengths and Played reads them back, so a recording shows which
 * files played and in what order.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using NAudio.Wave;
using OfficeOpenXml;
using RalmeTo.Services;

namespace RalmeTo.Tests;

/// <summary>
/// Stop announcements, the in-bus radio and Excel routes, run through the main menu against the
/// OmsiHook and NAudio stand-ins, with an OMSI folder of the test's own.
/// </summary>
public class AnnouncementsTests : IDisposable
{
    /// <summary>
    /// A new GUID per test instance keeps tests from sharing files.
    /// </summary>
    private readonly string folder = Path.Combine(Path.GetTempPath(), "ralmeto-announcements-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The template is read from beside the test assembly. Each test edits this in-memory copy, and
    /// Save writes it to StatePath.
    /// </summary>
    private readonly JsonNode state = JsonNode.Parse(File.ReadAllText(Path.Combine(Path.GetDirectoryName(typeof(AnnouncementsTests).Assembly.Location)!, "announcements", "state.json")))!;

    public AnnouncementsTests()
    {
        Directory.CreateDirectory(Omsi);
        AppPaths.EnsureCreated();
        File.WriteAllText(Path.Combine(AppPaths.DataDirectory, "omsi-path.txt"), Omsi);
        Environment.SetEnvironmentVariable("OMSIHOOK_STATE", StatePath);
        Environment.SetEnvironmentVariable("OMSIHOOK_TRACE", TracePath);
        // Radio volume starts at 100%, the baseline for the 0.4 that the radio test expects.
        SaveSettings(radioVolumePercent: 100);
    }

    /// <summary>Only the radio and the menu's own pieces: no companions, panels or map windows.</summary>
    private static void SaveSettings(int radioVolumePercent)
    {
        var settings = MenuOnlySettings(radio: true);
        settings.RadioVolumePercent = radioVolumePercent;
        LauncherSettingsStore.Save(settings);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("NAUDIO_OUTPUT_WAV", null);
        Environment.SetEnvironmentVariable("OMSIHOOK_STATE", null);
        Environment.SetEnvironmentVariable("OMSIHOOK_TRACE", null);
        File.Delete(Path.Combine(AppPaths.DataDirectory, "omsi-path.txt"));
        // Saving default settings resets what SaveSettings wrote, so later tests don't inherit it.
        LauncherSettingsStore.Save(new LauncherSettings());
        Directory.Delete(folder, true);
    }

    private string Omsi => Path.Combine(folder, "omsi");
    private string StatePath => Path.Combine(folder, "state.json");
    private string TracePath => Path.Combine(folder, "trace.txt");
    private string Pst(string voice, string name) => Path.Combine(Omsi, "Vehicles", "Announcements", "pst", voice, name + ".wav");

    private JsonNode Vars => state["roadVehicles"]![0]!["vars"]!;
    private JsonNode Strings => state["roadVehicles"]![0]!["stringVars"]!;

    /// <summary>Writes the state with a newer time, so the stand-in reloads it.</summary>
    private void Save()
    {
        File.WriteAllText(StatePath, state.ToJsonString());
        File.SetLastWriteTimeUtc(StatePath, DateTime.UtcNow.AddSeconds(1));
    }

    /// <summary>
    /// A trace that doesn't exist yet reads as empty, so counts start from zero.
    /// </summary>
    private string Trace() => File.Exists(TracePath) ? File.ReadAllText(TracePath) : "";

    /// <summary>
    /// Counts non-overlapping occurrences by how much removing them shortens the text. For example,
    /// " smer = 0" (9 chars) appearing twice shrinks the text by 18, giving 2. part must not be
    /// empty.
    /// </summary>
    private static int Count(string text, string part) => (text.Length - text.Replace(part, "").Length) / part.Length;

    /// <summary>
    /// A piece of an announcement: one click at its start, then silence, each piece its own
    /// length, so the recording shows which pieces played in which order.
    /// </summary>
    private static void Piece(string path, int lengthMilliseconds)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Each 16-bit mono sample takes two bytes: 10 ms gives 44100 * 10 / 1000 = 441 samples, or
        // 882 bytes. Multiplying before dividing keeps whole milliseconds exact.
        var samples = new byte[44100 * lengthMilliseconds / 1000 * 2];
        // Byte 1 is the high byte of the first little-endian sample, which makes that sample
        // 0x4000, half of full scale. It is the only non-zero sample: the click.
        samples[1] = 0x40;
        using var writer = new WaveFileWriter(path, new WaveFormat(44100, 16, 1));
        writer.Write(samples, 0, samples.Length);
    }

    /// <summary>The lengths (ms) of the pieces recorded in the file, in order.</summary>
    private static int[] Played(string path)
    {
        if (!File.Exists(path))
            return [];
        // FileShare.ReadWrite allows the open while the app's writer may still hold the file.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var reader = new WaveFileReader(stream);
        var samples = new float[reader.SampleCount];
        int count = reader.ToSampleProvider().Read(samples, 0, samples.Length);
        var starts = new List<int>();
        // last starts at -1000, so the first loud sample always starts a piece. Loud samples
        // within 100 samples of the previous one belong to the same click.
        for (int i = 0, last = -1000; i < count; i++)
        {
            if (Math.Abs(samples[i]) > 0.05f)
            {
                if (i - last > 100)
                    starts.Add(i);
                last = i;
            }
        }
        // The total count closes the last piece, so silence after the last click counts toward
        // that piece.
        starts.Add(count);
        // Gaps between starts turn into milliseconds at 44.1 kHz: starts [0, 441, 2205] give [10,
        // 40].
        return starts.Zip(starts.Skip(1), (start, end) => (end - start) * 1000 / 44100).ToArray();
    }

    /// <summary>The main menu with its radio's state.</summary>
    private sealed class RadioMenu : Menu
    {
        public string RadioPill => OnUi(() => Field<Control>("lblRadioStatus").Text);

        public RadioPlaybackState Radio => Field<RadioPlayer>("player").GetState();
    }

    /// <summary>Station hosts answer from this machine: a port per host, no port refuses.</summary>
    private sealed class LocalStations : IWebRequestCreate
    {
        /// <summary>
        /// The dictionary is static, so a port served in one test stays mapped for later tests.
        /// </summary>
        public static readonly Dictionary<string, int> Ports = new();

        /// <summary>
        /// Runs on the first use of the class and registers both https prefixes, so
        /// WebRequest.Create for those URLs calls Create below.
        /// </summary>
        static LocalStations()
        {
            WebRequest.RegisterPrefix("https://icecast1.play.cz/", new LocalStations());
            WebRequest.RegisterPrefix("https://rozhlas.stream/", new LocalStations());
        }

        public static void Serve(string host, int port) => Ports[host] = port;

        public WebRequest Create(Uri uri)
        {
            // A host with no served port gets a port that nothing listens on, so its request fails
            // like an unreachable station.
            int port = Ports.TryGetValue(uri.Host, out int served) ? served : ClosedPort();
            return WebRequest.Create($"http://127.0.0.1:{port}{uri.PathAndQuery}");
        }
    }

    /// <summary>Answers every request with about 1 s of silent MP3 (128 kbit/s, 44.1 kHz frames), then ends.</summary>
    private static int ServeMp3(CancellationToken cancellationToken)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // Cancelling stops the listener, which makes the pending accept throw. The catch swallows
        // that, and the loop then sees the cancellation and exits.
        cancellationToken.Register(listener.Stop);
        _ = Task.Run(async () =>
        {
            var frame = new byte[417];
            (frame[0], frame[1], frame[2], frame[3]) = (0xFF, 0xFB, 0x90, 0xC0);
            byte[] head = Encoding.ASCII.GetBytes("HTTP/1.0 200 OK\r\nContent-Type: audio/mpeg\r\n\r\n");
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    using var client = await listener.AcceptTcpClientAsync();
                    var stream = client.GetStream();
                    var request = new StreamReader(stream);
                    while (!string.IsNullOrEmpty(await request.ReadLineAsync())) { }
                    await stream.WriteAsync(head, 0, head.Length);
                    // Sends 40 frames, and then the connection closes, so the player sees the
                    // stream end.
                    for (int i = 0; i < 40; i++)
                        await stream.WriteAsync(frame, 0, frame.Length);
                }
                catch (Exception)
                {
                }
            }
        });
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    private void Timetable(string name, params object[][] rows)
    {
        string tables = Path.Combine(Omsi, "Vehicles", "ADUrbanway-Fam", "Tabulky");
        Directory.CreateDirectory(tables);
        using var package = new ExcelPackage();
        var sheet = package.Workbook.Worksheets.Add("Spoje");
        object[] header = ["spoj", "linka", "smer", "prestavka", "prejezd"];
        // The header row goes first and every row lands one below the last. Worksheet cells are
        // 1-based, hence r + 1 and c + 1.
        foreach (var (row, r) in rows.Prepend(header).Select((row, r) => (row, r)))
        {
            for (int c = 0; c < row.Length; c++)
                sheet.Cells[r + 1, c + 1].Value = row[c];
        }
        package.SaveAs(new FileInfo(Path.Combine(tables, name)));
    }

    [Fact]
    public void Stop_changes_play_the_chain_for_the_stop_prefer_the_HOF_recording_and_end_with_the_terminal_chain()
    {
        // Every piece has its own length, so each number in a result names one file: 10 is H0, 40
        // Hloubětín and 80 the Praha recording of Kbely B.
        Piece(Pst("vondracek", "H0"), 10);
        Piece(Pst("hazdrova", "H1"), 20);
        Piece(Pst("hazdrova", "KZ"), 30);
        Piece(Pst("hazdrova", "Hloubětín"), 40);
        Piece(Pst("hazdrova", "Kbely"), 50);
        Piece(Pst("hazdrova", "Letňany"), 60);
        Piece(Pst("hazdrova", "B"), 70);
        Piece(Path.Combine(Omsi, "Vehicles", "Announcements", "Praha", "Kbely B.wav"), 80);
        Save();

        using var menu = new Menu();
        // kartavis = 1 in the trace shows the app has taken in the initial state before any step
        // changes it.
        WaitFor(() => Trace().Contains("kartavis = 1"), "the first pass over the bus");
        int step = 0;
        // Each step records to its own WAV and notes how many " smer = 0" lines the trace holds.
        // It then applies the change, saves, and takes one more such line as the announcement
        // finishing before it reads the recording.
        int[] Step(Action change)
        {
            string output = Path.Combine(folder, $"step{++step}.wav");
            Environment.SetEnvironmentVariable("NAUDIO_OUTPUT_WAV", output);
            int announced = Count(Trace(), " smer = 0");
            change();
            Save();
            WaitFor(() => Count(Trace(), " smer = 0") > announced, $"announcement {step}");
            return Played(output);
        }

        // Arrival at a stop with transfers to metro A, whose recording is missing: intro and stop.
        Assert.Equal([10, 40], Step(() => Vars["st_aktiv"] = 1));
        // Waiting for the mark lets the next change start from a stop the app has already handled.
        WaitFor(() => Trace().Contains("vyhlaseno = 1"), "the stop marked as announced");
        // Departure: the next stop.
        Assert.Equal([20, 50], Step(() => (Vars["st_aktiv"], Vars["IBIS_busstop"], Strings["act_busstop"]) = (0, 2, "Kbely <B>")));
        WaitFor(() => Count(Trace(), "vyhlaseno = 1") == 2, "the next stop marked as announced");
        // Arrival at a stop the HOF has its own recording of: only that plays.
        Assert.Equal([80], Step(() => Vars["st_aktiv"] = 1));
        Assert.Equal([20, 60], Step(() => (Vars["st_aktiv"], Vars["IBIS_busstop"], Vars["zbyva"], Strings["act_busstop"]) = (0, 3, 1, "Letňany")));
        // The last stop: intro, the terminal's name and "konečná zastávka".
        Assert.Equal([10, 60, 30], Step(() => Vars["st_aktiv"] = 1));
    }

    [Fact]
    public void Radio_plays_the_bus_station_at_the_bus_and_settings_volume_stops_with_play_and_backs_off_an_unreachable_station()
    {
        using var server = new CancellationTokenSource();
        // The token stops this server when the test ends.
        LocalStations.Serve("icecast1.play.cz", ServeMp3(server.Token));
        string output = Path.Combine(folder, "radio.wav");
        Environment.SetEnvironmentVariable("NAUDIO_OUTPUT_WAV", output);
        (Vars["SndExt_Radio1"], Vars["play"], Vars["am_vol"], Vars["f1"]) = (4, 1, 4, 1);
        Save();

        using var menu = new RadioMenu();
        WaitFor(() => menu.RadioPill == "Rádio: Rádio Impuls", "station 4 to play");
        Assert.Equal(0.4f, menu.Radio.Volume, 3);
        // More than 44100 bytes in the recording shows that stream audio reached the output, not
        // only the label.
        WaitFor(() => new FileInfo(output).Length > 44100, "the stream to play");

        SaveSettings(radioVolumePercent: 50);
        Vars["f1"] = 0.5;
        Save();
        // 0.1 is 0.4 halved by the 50% setting and halved again by f1 = 0.5.
        WaitFor(() => Math.Abs(menu.Radio.Volume - 0.1f) < 0.001f, "the volume to follow the bus and the settings");

        Vars["play"] = 0;
        Save();
        WaitFor(() => menu.RadioPill == "Rádio: Vypnuto", "the radio to stop");

        (Vars["SndExt_Radio1"], Vars["play"]) = (1, 1);
        Save();
        // Station 1 has no served host here, so its connection fails and the label shows the first
        // 2 s back-off.
        WaitFor(() => menu.RadioPill == "Rádio: Obnova za 2 s", "the unreachable station to back off");
    }

    [Fact]
    public void Set_line_request_writes_the_timetable_trip_to_the_bus_and_a_missing_timetable_writes_nothing()
    {
        Timetable("17751.xlsx", [1, 177, 1, 5, "0"], [2, 177, 2, 8, "1"]);
        (Vars["nastavlinku"], Vars["jkz_den"]) = (1, 2);
        Save();

        using var menu = new Menu();
        WaitFor(() => Trace().Contains("kartavis = 1"), "the first pass over the bus");
        // The fixed wait gives day 2 time to produce a route; none may appear, because no
        // timetable matches it.
        Thread.Sleep(2500);
        Assert.DoesNotContain("mpc_linka1", Trace());

        Vars["jkz_den"] = 1;
        Save();
        // nastavlinku going back to 0 marks the request as handled. The values checked are those
        // of the timetable's second row.
        WaitFor(() => Trace().Contains("nastavlinku = 0"), "the route to be written");
        string trace = Trace();
        Assert.Contains("mpc_linka1 = 177", trace);
        Assert.Contains("mpc_trasa1 = 2", trace);
        Assert.Contains("prestavka = 8", trace);
        Assert.Contains("prejezd = 1", trace);
        Assert.Contains("nastaveno = 1", trace);
    }

    [Fact]
    public void Path_resolver_prefers_the_full_name_recording_and_lets_the_plain_name_fill_a_missing_pst_file()
    {
        string praha = Path.Combine(Omsi, "Vehicles", "Announcements", "Praha");
        Piece(Path.Combine(praha, "Muzeum A.wav"), 10);
        Piece(Path.Combine(praha, "Kbely.wav"), 10);

        // The next stop is always "Kbely _" / "Kbely", and backslashes become slashes.
        string? Resolve(string? hof, string current, string stop, bool pstExists, bool next = false) =>
            AnnouncementPathResolver.ResolvePreferredNativeAnnouncement(Omsi, hof, current, "Kbely _", stop, "Kbely", pstExists, next)?.Replace('\\', '/');

        // The full name keeps its bracketed letter, as "Muzeum A.wav". Without a HOF name, nothing
        // resolves.
        Assert.Equal(Path.Combine(praha, "Muzeum A.wav"), Resolve("Praha", "Muzeum <A>", "Muzeum", true));
        Assert.Null(Resolve(null, "Muzeum <A>", "Muzeum", true));
        // The plain-name Kbely.wav is used only when the pst file is missing.
        Assert.Null(Resolve("Praha", "Kbely _", "Kbely", true));
        Assert.Equal(Path.Combine(praha, "Kbely.wav"), Resolve("Praha", "Kbely _", "Kbely", false));
        // With next set, the next stop's names are resolved instead of the current one's.
        Assert.Equal(Path.Combine(praha, "Kbely.wav"), Resolve("Praha", "Muzeum <A>", "Muzeum", false, next: true));
        Assert.Null(Resolve("Praha", "Letňany", "Letňany", false));
    }

    [Fact]
    public void State_latch_announces_each_change_of_stop_state_once()
    {
        var latch = new AnnouncementStateLatch();
        // Marking 0 before it is observed leaves the starting state unannounced.
        latch.MarkCurrentStateHandled(0f);
        latch.Observe(0f);
        Assert.True(latch.IsCurrentStateHandled(0f));

        latch.Observe(1f);
        Assert.False(latch.IsCurrentStateHandled(1f));
        latch.MarkCurrentStateHandled(1f);
        latch.Observe(1f);
        Assert.True(latch.IsCurrentStateHandled(1f));

        // A departure missed while an announcement ran still makes the next arrival new.
        latch.Observe(0f);
        latch.Observe(1f);
        Assert.False(latch.IsCurrentStateHandled(1f));

        latch.MarkCurrentStateHandled(1f);
        // Reset forgets what was handled, so the same 1 counts as new again.
        latch.Reset();
        latch.Observe(1f);
        Assert.False(latch.IsCurrentStateHandled(1f));
        Assert.True(AnnouncementStateLatch.IsActive(1f) && AnnouncementStateLatch.IsInactive(0f));
        // Only exactly 1 is active and only exactly 0 is inactive; 2 is neither.
        Assert.False(AnnouncementStateLatch.IsActive(2f) || AnnouncementStateLatch.IsInactive(2f));
    }

    [Fact]
    public void Terminal_stop_is_the_last_active_stop_or_one_marked_KZ()
    {
        // Terminal needs 1 as the first argument, since 0 rules it out even with KZ. Without KZ, a
        // third argument of 1 is terminal with a second of 5 but not with 0.
        Assert.True(AnnouncementTriggerPolicy.IsTerminalStop(1f, 5f, 1f, ""));
        Assert.True(AnnouncementTriggerPolicy.IsTerminalStop(1f, 2f, 4f, "KZ"));
        Assert.False(AnnouncementTriggerPolicy.IsTerminalStop(1f, 5f, 2f, "ZZ"));
        Assert.False(AnnouncementTriggerPolicy.IsTerminalStop(1f, 0f, 1f, null));
        Assert.False(AnnouncementTriggerPolicy.IsTerminalStop(0f, 5f, 1f, "KZ"));
    }

    [Fact]
    public async Task Radio_backs_off_2_then_4_seconds_and_reconnects_a_dropped_stream()
    {
        await using var player = new RadioPlayer(1f);
        await player.UpdateAsync(1f, true, 1f);
        Assert.Equal("Obnova za 2 s", player.GetState().Status);
        // An update during the wait keeps the 2 s back-off instead of retrying.
        await player.UpdateAsync(1f, true, 1f);
        Assert.Equal("Obnova za 2 s", player.GetState().Status);
        await Task.Delay(2100);
        await player.UpdateAsync(1f, true, 1f);
        // When the wait runs out, the retry fails again and the wait doubles to 4 s.
        Assert.Equal("Obnova za 4 s", player.GetState().Status);

        // A stream that ends is a dropped connection: it backs off, then plays again.
        using var server = new CancellationTokenSource();
        LocalStations.Serve("icecast1.play.cz", ServeMp3(server.Token));
        // Switching to station 4 connects at once, even though station 1 was backing off.
        await player.UpdateAsync(4f, true, 1f);
        Assert.True(player.GetState().IsPlaying);
        // Polls for up to 3 s until the 40-frame stream ends.
        for (int i = 0; i < 30 && player.GetState().IsPlaying; i++)
            await Task.Delay(100);
        await player.UpdateAsync(4f, true, 1f);
        // After a stream that played, the back-off starts again from 2 s rather than 4 s.
        Assert.Equal("Obnova za 2 s", player.GetState().Status);
        await Task.Delay(2100);
        await player.UpdateAsync(4f, true, 1f);
        Assert.True(player.GetState().IsPlaying);
    }

    [Fact]
    public async Task Excel_lookup_reports_not_found_miss_success_and_a_broken_table()
    {
        Timetable("17751.xlsx", [1, 177, 1, 5, "0"], [2, 0, 1, 0, ""], ["x", 177, 1, 0, ""]);
        var loader = new ExcelDataLoader();

        await loader.NactiDataZTabulky(177, 5, 1, 2);
        Assert.Equal(ExcelDataLoadStatus.NotFound, loader.LastLoadStatus);
        await loader.NactiDataZTabulky(177, 5, 1, 1);
        // Success exposes the first row's line, direction, pause and prejezd text.
        Assert.Equal((ExcelDataLoadStatus.Success, 177, 1, 5, "0"), (loader.LastLoadStatus, loader.TabulkaLinka, loader.TabulkaSmer, loader.Prestavka, loader.prejezd));
        await loader.NactiDataZTabulky(177, 5, 2, 1);
        Assert.Equal((ExcelDataLoadStatus.Miss, false), (loader.LastLoadStatus, loader.HasResult));
        await loader.NactiDataZTabulky(177, 5, 9, 1);
        // TransientFailure also resets TabulkaLinka, which the earlier success had set to 177.
        Assert.Equal((ExcelDataLoadStatus.TransientFailure, 0), (loader.LastLoadStatus, loader.TabulkaLinka));
    }
}
