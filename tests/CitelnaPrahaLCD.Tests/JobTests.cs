using System.Net.Http;
using System.Text.Json;
using OmsiHook;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CitelnaPrahaLCD.Tests;

/// <summary>The jobs, run from the program's own classes against the OmsiHook and WebView2 stand-ins.</summary>
public class JobTests
{
    /// <summary>
    /// The player bus. Its script texture slot 3 holds 4096, which is 0x1000, the value the trace
    /// shows written back when the panel lets go of the slot.
    /// </summary>
    private const string Bus = """
        { "idCode": 1001, "vars": { "mpc_linka": 177, "mpc_linka1": 0, "st_aktiv": 1, "elec_busbar_avail": 1 },
          "stringVars": { "IBIS_terminus_namelcd": "Letňany <C>", "act_busstop": "Hloubětín", "act_busstopnext": "Kbely _" },
          "scriptTextures": [1, 2, 3, 4096] }
        """;

    /// <summary>The program looks for its Panel folder and writes its log beside its assemblies.</summary>
    static JobTests() => AppDomain.CurrentDomain.SetData("APP_CONTEXT_BASE_DIRECTORY", Path.GetDirectoryName(typeof(Program).Assembly.Location) + Path.DirectorySeparatorChar);

    /// <summary>
    /// Vehicle 0 is the bus. The second vehicle, idCode 1002, names scriptParent 0, and in the
    /// publisher tests its slot 3 receives the same texture as the bus before it gets its own 8192,
    /// which is 0x2000, back.
    /// </summary>
    private static string State(string bus = Bus) =>
        $$"""{ "time": { "hour": 7, "minute": 58 }, "playerVehicle": 0, "roadVehicles": [ {{bus}}, { "idCode": 1002, "scriptParent": 0, "scriptTextures": [5, 6, 7, 8192] } ] }""";

    private static string Temp(string name) => Path.Combine(Path.GetTempPath(), $"lcd-{Guid.NewGuid():N}-{name}");

    /// <summary>
    /// Moves the write time one second ahead so that each rewrite carries a newer time than the
    /// last, then waits 300 ms before the next step reads the state.
    /// </summary>
    private static void Rewrite(string path, string text)
    {
        File.WriteAllText(path, text);
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddSeconds(1));
        Thread.Sleep(300);
    }

    /// <summary>
    /// Checks every 100 ms, so the default of 20 s means up to 200 checks, and returns false on
    /// timeout so that Assert.True fails instead of hanging.
    /// </summary>
    private static bool WaitFor(Func<bool> condition, int seconds = 20)
    {
        for (int i = 0; i < seconds * 10; i++)
        {
            if (condition()) return true;
            Thread.Sleep(100);
        }

        return false;
    }

    private static string Read(string path)
    {
        // Gives an empty string while the trace file is missing or locked, because
        // FileNotFoundException is also an IOException.
        try { return File.ReadAllText(path); } catch (IOException) { return ""; }
    }

    /// <summary>
    /// Counts RequestFrame calls and holds the frame queue that the publisher test fills by hand.
    /// </summary>
    private sealed class FakeHost : IPassengerPanelHost
    {
        public PanelFrameQueue Frames { get; } = new();
        public int Requests;
        public void RequestFrame() => Requests++;
        public ValueTask DisposeAsync() => Frames.DisposeAsync();
    }

    [Fact]
    public async Task Tick_follows_the_bus_through_a_stop_and_a_power_change()
    {
        string state = Temp("state.json");
        File.WriteAllText(state, State());
        Environment.SetEnvironmentVariable("OMSIHOOK_STATE", state);
        using var omsi = new OmsiHook.OmsiHook();
        await omsi.AttachToOMSI();
        var raw = new RawOmsiAccess();
        Assert.True(raw.Initialize(omsi));
        var store = new PanelPayloadStore();
        var host = new FakeHost();
        PlayerVehicleToken last = default;

        // The first tick: with st_aktiv 1 the current stop is shown as in the station, the clock
        // reads 7:58, and the power bus is on. firstMinute 478 is 7 × 60 + 58. Revision 1 is
        // published together with one frame request.
        Assert.Contains("Hloubětín (ve stanici) → Kbely _ | 7:58 | zapnuto", Program.Tick(omsi, raw, store, ref last, host));
        Assert.Equal(1, host.Requests);
        Assert.Equal((1L, true), (store.Current.Revision, store.Current.Powered));
        Assert.Equal("line_name=177\nstop_count=3\nstate_info=2\n[name]\n0=Hloubětín\n1=Kbely\n2=Letňany\n[info]\n0=0\n1=5\n2=3\n",
            store.Current.OptionsCfg.Replace("\r\n", "\n"));
        Assert.Equal("""{"valid":true,"stopIndex":0,"stopCount":3,"firstMinute":478,"clockText":"7:58"}""",
            JsonSerializer.Serialize(JsonDocument.Parse(store.Current.BridgeJson).RootElement));

        // Leaving the stop: with st_aktiv 0, Kbely as the current stop and Letňany as the next,
        // two stops remain and state_info drops to 1.
        Rewrite(state, State(Bus.Replace("\"st_aktiv\": 1", "\"st_aktiv\": 0").Replace("\"Hloubětín\"", "\"Kbely _\"").Replace("\"Kbely _\" }", "\"Letňany <C>\" }")));
        Program.Tick(omsi, raw, store, ref last, host);
        Assert.Equal((2L, true), (store.Current.Revision, store.Current.Powered));
        Assert.StartsWith("line_name=177\nstop_count=2\nstate_info=1\n[name]\n0=Kbely\n1=Letňany\n", store.Current.OptionsCfg.Replace("\r\n", "\n"));

        Rewrite(state, State(Bus.Replace("\"elec_busbar_avail\": 1", "\"elec_busbar_avail\": 0")));
        Assert.EndsWith("vypnuto", Program.Tick(omsi, raw, store, ref last, host));
        Assert.Equal((3L, false), (store.Current.Revision, store.Current.Powered));
        // Requests only ever counts up, so only the first tick asked for a frame; the stop change
        // and the power-off published revisions 2 and 3 without one.
        Assert.Equal(1, host.Requests);
    }

    [Fact]
    public async Task Host_serves_the_page_and_payload_and_pushes_the_values_into_the_page()
    {
        string trace = Temp("web.trace");
        // The host serves the page at an address the test cannot know in advance, so it reads that
        // address from the navigation line in the WebView2 trace.
        Environment.SetEnvironmentVariable("WEBVIEW2_TRACE", trace);
        var store = new PanelPayloadStore();
        await using ManagedPassengerPanelHost host = await ManagedPassengerPanelHost.CreateAsync(
            store, Path.Combine(AppContext.BaseDirectory, "Panel"), CancellationToken.None);
        Assert.True(WaitFor(() => Read(trace).Contains("/citelnapraha/index.html -> 200")));
        string page = System.Text.RegularExpressions.Regex.Match(Read(trace), @"Navigate (\S+) -> 200").Groups[1].Value;

        store.Publish(true, "line_name=177\n", """{"valid":true,"clockText":"7:58"}""");

        Assert.True(WaitFor(() => Read(trace).Contains("""window.cpLcdOmsi=JSON.parse("{\u0022valid\u0022:true,\u0022clockText\u0022:\u00227:58\u0022}");if(typeof refreshOmsiTimes""")));
        using var http = new HttpClient();
        Assert.Contains(".mainContainer", await http.GetStringAsync(page));
        using JsonDocument payload = JsonDocument.Parse(await http.GetStringAsync(new Uri(new Uri(page), "/omsi/payload.json")));
        Assert.Equal("line_name=177\n", payload.RootElement.GetProperty("optionsCfg").GetString());
        Assert.True(payload.RootElement.GetProperty("powered").GetBoolean());
        PanelFrame? frame = null;
        Assert.True(WaitFor(() => host.Frames.TryRead(out frame) && !frame.IsBlack));
        frame!.Dispose();
    }

    [Fact]
    public async Task Main_waits_for_OMSI_publishes_on_both_sections_quietly_and_stops_on_stdin()
    {
        string state = Temp("state.json");
        string trace = Temp("omsi.trace");
        Environment.SetEnvironmentVariable("OMSIHOOK_STATE", state);
        Environment.SetEnvironmentVariable("OMSIHOOK_TRACE", trace);
        // Main reads its control commands from standard input, and this reader blocks it until the
        // test sends "stop".
        var input = new BlockingReader();
        var output = new StringWriter();
        TextReader oldIn = Console.In;
        TextWriter oldOut = Console.Out;
        Console.SetIn(input);
        Console.SetOut(output);
        try
        {
            Task<int> main = Program.Main(["--wait", "--quiet", "--control-stdin", "--tick-ms", "750"]);
            Thread.Sleep(1500);
            // With --wait and no state file yet, Main is still running after 1.5 s; writing the
            // file afterwards lets it attach.
            Assert.False(main.IsCompleted);
            File.WriteAllText(state, State());

            // Waits until the trace shows vehicle 1002's slot 3 being set.
            Assert.True(WaitFor(() => Read(trace).Contains("(idCode 1002) [3] = 0x3")));
            input.Send("stop");
            Assert.Equal(0, await main.WaitAsync(TimeSpan.FromSeconds(20)));
        }
        finally
        {
            Console.SetIn(oldIn);
            Console.SetOut(oldOut);
        }

        string[] lines = File.ReadAllLines(trace);
        // Ten mip levels (0xA): levels 1 to 9 go through OmsiUpdateTexture, and level 0 is
        // uploaded whole, at 1000 × 660 × 4 bytes = 2640000.
        Assert.Matches(@"^CreateD3DTexture 0x(\w+) 1000x660 D3DFMT_A8R8G8B8 levels 0xA$", lines[0]);
        string texture = lines[0].Split(' ')[1];
        for (int level = 1; level < 10; level++) Assert.Contains(lines, line => line.StartsWith($"OmsiUpdateTexture {texture} level {level} "));
        Assert.Contains($"UpdateTexture {texture} level 0 (2640000 bytes)", lines);
        Assert.Contains($"SetScriptTexture OmsiRoadVehicleInst 0x1000000 (idCode 1001) [3] = {texture}", lines);
        // On stop, the slots get their original textures back, 0x2000 for vehicle 1002 and then
        // 0x1000 for the bus, before the panel texture is released.
        Assert.Equal(
            ["SetScriptTexture OmsiRoadVehicleInst 0x1004000 (idCode 1002) [3] = 0x2000",
             "SetScriptTexture OmsiRoadVehicleInst 0x1000000 (idCode 1001) [3] = 0x1000", $"ReleaseTexture {texture}"],
            lines.Skip(lines.Length - 3));
        // With --quiet, nothing is written to standard output.
        Assert.Equal("", output.ToString());
    }

    [Fact]
    public async Task Publisher_replaces_the_texture_after_a_device_reset_and_gives_the_slots_back_without_a_player()
    {
        string state = Temp("state.json");
        string trace = Temp("omsi.trace");
        File.WriteAllText(state, State());
        Environment.SetEnvironmentVariable("OMSIHOOK_STATE", state);
        Environment.SetEnvironmentVariable("OMSIHOOK_TRACE", trace);
        using var omsi = new OmsiHook.OmsiHook();
        var raw = new RawOmsiAccess();
        var host = new FakeHost();
        // The publisher is built before OMSI is attached. The final 0 is the publisher's last
        // argument, passed as it stands.
        var publisher = new PanelTexturePublisher(omsi, raw, host, 0);
        await omsi.AttachToOMSI();
        raw.Initialize(omsi);
        using var stop = new CancellationTokenSource();
        Task run = publisher.RunAsync(stop.Token);
        // Counts every SetScriptTexture line, whether it binds the panel texture or restores an
        // original one.
        int Bound() => Read(trace).Split('\n').Count(line => line.StartsWith("SetScriptTexture"));

        host.Frames.PublishLatest(PanelFrame.Rent(1, clear: true));
        Assert.True(WaitFor(() => Bound() == 2));
        // A state with d3dContext false, read before a frame is published, is what the expected
        // trace below answers by releasing the first texture and creating a second.
        Rewrite(state, State().Replace("\"playerVehicle\"", "\"d3dContext\": false, \"playerVehicle\""));
        raw.ReadStablePlayerToken();
        host.Frames.PublishLatest(PanelFrame.Rent(2, clear: true));
        Rewrite(state, State());
        raw.ReadStablePlayerToken();
        host.Frames.PublishLatest(PanelFrame.Rent(3, clear: true));
        Assert.True(WaitFor(() => Bound() == 4));
        // playerVehicle -1 leaves no player vehicle; the two further SetScriptTexture lines are
        // the original textures being restored, which brings the count to six.
        Rewrite(state, State().Replace("\"playerVehicle\": 0", "\"playerVehicle\": -1"));
        raw.ReadStablePlayerToken();
        host.Frames.PublishLatest(PanelFrame.Rent(4, clear: true));
        Assert.True(WaitFor(() => Bound() == 6));
        stop.Cancel();
        await run;
        Assert.True((await publisher.DetachAsync()).FullyDetached);

        // Over the whole run the publisher asked the host for a frame twice.
        Assert.Equal(2, host.Requests);
        string[] lines = File.ReadAllLines(trace).Where(line => line.StartsWith("CreateD3D") || line.StartsWith("Set") || line.StartsWith("Release")).ToArray();
        // lines[4] is the second CreateD3DTexture, coming after the first texture's creation, its
        // two bindings and its release.
        string first = lines[0].Split(' ')[1], second = lines[4].Split(' ')[1];
        Assert.Equal(
            [$"CreateD3DTexture {first} 1000x660 D3DFMT_A8R8G8B8 levels 0xA",
             $"SetScriptTexture OmsiRoadVehicleInst 0x1000000 (idCode 1001) [3] = {first}",
             $"SetScriptTexture OmsiRoadVehicleInst 0x1004000 (idCode 1002) [3] = {first}",
             $"ReleaseTexture {first}",
             $"CreateD3DTexture {second} 1000x660 D3DFMT_A8R8G8B8 levels 0xA",
             $"SetScriptTexture OmsiRoadVehicleInst 0x1000000 (idCode 1001) [3] = {second}",
             $"SetScriptTexture OmsiRoadVehicleInst 0x1004000 (idCode 1002) [3] = {second}",
             "SetScriptTexture OmsiRoadVehicleInst 0x1004000 (idCode 1002) [3] = 0x2000",
             "SetScriptTexture OmsiRoadVehicleInst 0x1000000 (idCode 1001) [3] = 0x1000",
             $"ReleaseTexture {second}"],
            lines);
    }

    [Fact]
    public async Task Help_and_bad_options()
    {
        var output = new StringWriter();
        TextWriter oldOut = Console.Out, oldError = Console.Error;
        Console.SetOut(output);
        Console.SetError(output);
        try
        {
            Assert.Equal(0, await Program.Main(["-H"]));
            Assert.Contains("--control-stdin", output.ToString());
            // "--Quiet" is accepted and the error names only --login-only, so option names are
            // matched regardless of case; an unknown option and a --tick-ms without a value both
            // return 2.
            Assert.Equal(2, await Program.Main(["--Quiet", "--login-only"]));
            Assert.Contains("Neznámý parametr: --login-only", output.ToString());
            Assert.Equal(2, await Program.Main(["--tick-ms"]));
        }
        finally
        {
            Console.SetOut(oldOut);
            Console.SetError(oldError);
        }

        Assert.Equal(new AppOptions(true, false, false, 750, false), AppOptions.Parse(["--WAIT", "--tick-ms", "100"]));
        // 100 comes back as 750 and 9000 as 5000, so values outside the accepted range are not
        // kept as given.
        Assert.Equal(5000, AppOptions.Parse(["--tick-ms", "9000"]).TickMs);
    }

    /// <summary>Standard input whose next line comes when the test sends it.</summary>
    private sealed class BlockingReader : TextReader
    {
        /// <summary>
        /// Take blocks until Send adds a line, so ReadLine waits as a console would.
        /// </summary>
        private readonly System.Collections.Concurrent.BlockingCollection<string> lines = new();
        public void Send(string line) => lines.Add(line);
        public override string ReadLine() => lines.Take();
    }
}
