/*
 * Tests the bus-stop updater against .hof text written in code page 1250 to temporary files. One
 * test runs the program's Main by reflection against a temporary OMSI folder and a state file and
 * checks the options.cfg it rewrites. The other tests call HofParser directly, covering trip
 * lookup, stop rows and the list of remaining stops.
 */
using System.Text;

namespace BusTopUpdater.Tests;

public class BusTopUpdaterTests
{
    private const string Hof =
        "[infosystem_trip]\r\n17701 Hloubetin - Letnany\r\n[infosystem_busstop_list]\r\n3\r\nHloubetin_kz<A>\r\nKbely_x<B>\r\nLetnany\r\n" +
        "[addbusstop_list]\r\nHloubetin_kz<A>\tx\tHloubětín_<A>\tP\t0\tZZ\t0\r\nKbely_x<B>\tx\tKbely\t0\t0\t1\t0\r\nLetnany\tx\tLetňany\tP\t0\t0\t0\r\n[end]\r\n";

    /// <summary>
    /// .NET does not supply code page 1250 by default, so without this provider
    /// Encoding.GetEncoding(1250) throws before any .hof file can be written.
    /// </summary>
    static BusTopUpdaterTests() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    private static Encoding Cp1250 => Encoding.GetEncoding(1250);

    private static string WriteHof(string text)
    {
        string path = Path.GetTempFileName();
        File.WriteAllText(path, text, Cp1250);
        return path;
    }

    [Fact]
    public void Main_rewrites_options_cfg_from_the_player_bus()
    {
        string omsi = Path.Combine(Path.GetTempPath(), "btu-" + Guid.NewGuid().ToString("N"));
        string lcd = Path.Combine(omsi, "Vehicles", "MAN_SD202", "Texture", "Werbung_D86", "D86", "lcd");
        Directory.CreateDirectory(lcd);
        File.WriteAllText(Path.Combine(lcd, "Praha_Sever_VMatrix_Urbanway.hof"), Hof, Cp1250);
        string cfg = Path.Combine(lcd, "options.cfg");
        File.WriteAllText(cfg, "datetime=1000\r\nline_name=0\r\ntitle=Hloubětín\r\n[name]\r\nold\r\n[time]\r\n0:00\r\n", Cp1250);
        // Main is pointed at the temporary OMSI folder through omsi_path_config.txt in the test's
        // base directory, and at the state file through OMSIHOOK_STATE.
        File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "omsi_path_config.txt"), omsi);
        string state = Path.Combine(omsi, "state.json");
        File.WriteAllText(state, """
            { "time": { "hour": 7, "minute": 5 }, "playerVehicle": 0,
              "roadVehicles": [ { "idCode": 1, "vars": { "mpc_linka": 177, "mpc_trasa1": 1, "st_aktiv": 3, "zbyva": 2 },
                                  "stringVars": { "IBIS_lcd_line": "MJ" } } ] }
            """);
        Environment.SetEnvironmentVariable("OMSIHOOK_STATE", state);

        var main = typeof(HofParser).Assembly.GetType("BusTopUpdater.Program")!
            .GetMethod("Main", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)!;
        // Main is non-public and is started in the background without being awaited, so the test
        // polls its output file instead.
        _ = Task.Run(() => (Task)main.Invoke(null, [Array.Empty<string>()])!);

        string[] lines = [];
        // Polls up to 100 times, 100 ms apart, which is about ten seconds, until the [tarif]
        // section appears; an IOException while the file is being rewritten is ignored and the
        // read is retried.
        for (int i = 0; i < 100 && !lines.Contains("[tarif]"); i++)
        {
            Thread.Sleep(100);
            try { lines = File.ReadAllLines(cfg, Cp1250); } catch (IOException) { }
        }

        // Traced from the data: zbyva 2 gives stop_count=2 and the last two stops, named from the
        // third column as Kbely and Letňany; their fourth columns, 0 and P, fill [tarif]; hour 7
        // and minute 5 give 7:05; IBIS_lcd_line MJ gives line_name.
        Assert.Equal(
            ["datetime=1000", "line_name=MJ", "title=Hloubětín", "local_datetime=1000", "stop_count=2", "last_update=1000",
             "state_info=4", "color_scheme=2", "[name]", "0=Kbely", "1=Letňany", "[time]", "7:05",
             "[info]", "0=9", "1=0", "", "[type]", "0=1", "1=2", "", "[tarif]", "0=0", "1=P"],
            lines);
    }

    [Fact]
    public void Trip_matches_only_the_header_right_after_the_marker_with_a_padded_direction()
    {
        string path = WriteHof(
            "[infosystem_trip]\r\n\r\n17703 wrong\r\n[infosystem_busstop_list]\r\n1\r\nX\r\n" +
            "[infosystem_trip]\r\n17703 right\r\n[infosystem_busstop_list]\r\n5\r\nA\r\nB\r\n");

        Assert.Equal(["A", "B"], HofParser.GetStops(path, "177", "3"));
    }

    [Fact]
    public void Stop_rows_need_seven_tab_columns_and_the_first_code_wins()
    {
        // The four-column "Short" row is skipped, the "Second" row repeats code A in another case
        // and is dropped, and B after [end] is not read. That info["a"] finds A shows the lookup
        // ignores case.
        string path = WriteHof(
            "[addbusstop_list]\r\nA\tx\tShort\tP\r\nA\tx\tFirst\tP\t0\tZZ1\t0\r\na\tx\tSecond\t1\t0\t1\t0\r\n[end]\r\nB\tx\tAfter\tP\t0\t0\t0\r\n");

        var info = HofParser.GetStopInfo(path);

        Assert.Equal(["A"], info.Keys);
        Assert.Equal(("First", "P", "ZZ1"), (info["a"].Name, info["a"].Zone, info["a"].Flags));
        // An indented row keeps its code in the first column.
        var indented = HofParser.GetStopInfo(WriteHof("[addbusstop_list]\r\n\tC\tx\tIndented\tP\t0\t0\t\r\n[end]\r\n"));
        // The expected values place zone P and flags 0 as the fourth and sixth fields counted from
        // C, so the leading tab does not shift the columns.
        Assert.Equal(("Indented", "P", "0"), (indented["C"].Name, indented["C"].Zone, indented["C"].Flags));
    }

    [Fact]
    public void Remaining_keeps_the_last_stops_and_unknown_codes_keep_their_place()
    {
        // "Nowhere" takes Letnany's place in the stop list, but it has no row in
        // [addbusstop_list].
        string path = WriteHof(Hof.Replace("Letnany\r\n[addbusstop_list]", "Nowhere\r\n[addbusstop_list]"));

        Assert.Equal(3, HofParser.GetDetailedStops(path, "177", "1", 3).Count);
        // Asking for two stops keeps the last two: Kbely, with zone 0 and flags 1 from its row,
        // and then Nowhere, which keeps its place filled with "<unknown>", "-" and "-".
        Assert.Equal(
            [("Kbely_x<B>", "Kbely", "0", "1"), ("Nowhere", "<unknown>", "-", "-")],
            HofParser.GetDetailedStops(path, "177", "1", 2));
    }
}
