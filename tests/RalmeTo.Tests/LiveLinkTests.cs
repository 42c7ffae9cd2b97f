/*
 * Runs the launcher's live link, map position forwarding and product update form end to end. Each
 * test gets its own temp folder with an OMSI directory, a state file and a trace file. The
 * constructor points the saved OMSI path and the OMSIHOOK variables at that folder, and Dispose
 * resets them along with the settings and the session. Tests that need the server sign in through
 * its real login endpoint, then drive the menu on the UI thread and poll the server, map or trace
 * for the outcome. A test moves the bus by editing the shared state object and calling Save.
 */
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using OmsiToGeo;
using Ralmeto;
using RalmeTo.Services;
using RalmeToServer;
using MapServer = MapaPidServer.MapaPidServer;

namespace RalmeTo.Tests;

/// <summary>
/// The live link, the map position and product updates, run through the launcher's own classes
/// against the server and local map stand-ins, signed in with an account the test made paid.
/// </summary>
public class LiveLinkTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for every test, so the Guid gives each test its own folder, and
    /// Dispose deletes it again.
    /// </summary>
    private readonly string folder = Path.Combine(Path.GetTempPath(), "ralmeto-livelink-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Each instance parses its own copy of livelink/state.json from beside the test assembly, so
    /// edits made through Bus do not carry over into another test.
    /// </summary>
    private readonly JObject state = JObject.Parse(File.ReadAllText(Path.Combine(Path.GetDirectoryName(typeof(LiveLinkTests).Assembly.Location)!, "livelink", "state.json")));
    /// <summary>
    /// versions.json is removed here and in Dispose so that an install recorded by the update test
    /// does not leak into other tests; that test reads it back to check the recorded version.
    /// </summary>
    private readonly string versionsFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "versions.json");

    public LiveLinkTests()
    {
        Directory.CreateDirectory(Omsi);
        AppPaths.EnsureCreated();
        File.WriteAllText(Path.Combine(AppPaths.DataDirectory, "omsi-path.txt"), Omsi);
        File.Delete(versionsFile);
        // The hook reads the bus state from StatePath and writes what it is asked to do to
        // TracePath, which is how the dispatcher test finds the message texture number.
        Environment.SetEnvironmentVariable("OMSIHOOK_STATE", StatePath);
        Environment.SetEnvironmentVariable("OMSIHOOK_TRACE", TracePath);
        LauncherSettingsStore.Save(MenuOnlySettings(radio: true));
        // Writes the state once so the file exists before any menu attaches to OMSI.
        Save();
    }

    public void Dispose()
    {
        // RALMETO_SERVER is set only by the no-server update test, but it is cleared here for
        // every test.
        foreach (var name in new[] { "OMSIHOOK_STATE", "OMSIHOOK_TRACE", "RALMETO_SERVER" })
            Environment.SetEnvironmentVariable(name, null);
        File.Delete(Path.Combine(AppPaths.DataDirectory, "omsi-path.txt"));
        File.Delete(versionsFile);
        LauncherSettingsStore.Save(new LauncherSettings());
        // Drops the session that SignInAsync or the driving test established.
        UserSession.Clear(false);
        Directory.Delete(folder, true);
    }

    private string Omsi => Path.Combine(folder, "omsi");
    private string StatePath => Path.Combine(folder, "state.json");
    private string TracePath => Path.Combine(folder, "trace.txt");
    /// <summary>
    /// The first road vehicle in the state; tests change its tile, position and vars before calling
    /// Save.
    /// </summary>
    private JToken Bus => state["roadVehicles"]![0]!;

    /// <summary>Writes the state with a newer time, so the stand-in reloads it.</summary>
    private void Save()
    {
        File.WriteAllText(StatePath, state.ToString());
        // Moving the write time one second ahead keeps each save newer than the one before, even
        // when two saves fall within the same timestamp tick.
        File.SetLastWriteTimeUtc(StatePath, DateTime.UtcNow.AddSeconds(1));
    }

    /// <summary>The server's own sign-in, for an account the test registers as subscribed.</summary>
    private static async Task SignInAsync(LauncherServer server)
    {
        // The account has to exist and be subscribed before the login request, or the response
        // holds no token.
        server.RegisterSubscribedAccount("ridic", "heslo");
        using var http = new HttpClient();
        var response = await http.PostAsync(new Uri(server.BaseAddress, "api/login/"),
            new FormUrlEncodedContent(new Dictionary<string, string> { ["username"] = "ridic", ["password"] = "heslo" }));
        // The token comes from the "token" field of the login JSON; if that field is missing, the
        // cast throws here.
        var token = (string)JObject.Parse(await response.Content.ReadAsStringAsync())["token"]!;
        UserSession.EstablishAuthenticatedSession(token, "ridic", null, false);
    }

    private static async Task<MainMenuForm> OpenMenuAsync()
    {
        var menu = new MainMenuForm();
        menu.Show();
        // Fails the test if the menu never reports that it is attached to OMSI within
        // WaitForAsync's wait.
        Assert.True(await WaitForAsync(() => menu.IsOmsiAttached));
        return menu;
    }

    private static async Task CloseMenuAsync(MainMenuForm menu)
    {
        menu.Close();
        // Waiting for IsDisposed makes sure the menu's shutdown, including ending the link, has
        // finished before the next assertion.
        Assert.True(await WaitForAsync(() => menu.IsDisposed));
    }

    /// <summary>btnMultiplayer is hidden in the menu, so its handler is called as its Click would.</summary>
    private static void ClickMultiplayer(MainMenuForm menu) =>
        typeof(MainMenuForm).GetMethod("btnMultiplayer_Click", BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(menu, [null, EventArgs.Empty]);

    [Fact]
    public void Live_link_opens_with_the_token_and_sends_the_bus_state_every_5_s()
    {
        using var server = StartServer();
        SignInAsync(server).GetAwaiter().GetResult();
        RunOnUi(async () =>
        {
            var menu = await OpenMenuAsync();
            // btnMultiplayer_Click is found by its name through reflection, so renaming that
            // handler breaks every test that clicks it.
            ClickMultiplayer(menu);
            // The server lists the user only once it has accepted the link with the token from
            // SignInAsync.
            Assert.True(await WaitForAsync(() => server.LiveLinkUsers.Contains("ridic")));
            // Time is counted from the moment the link is seen, so the next check measures the
            // delay before the first state message.
            var opened = DateTime.UtcNow;

            Assert.True(await WaitForAsync(() => server.LiveLinkMessages.Any(message => message.Type == "stateSend")));
            // A window of 4 to 6.5 s around the 5 s interval allows for polling and startup delay.
            Assert.InRange((DateTime.UtcNow - opened).TotalSeconds, 4, 6.5);
            var data = server.LiveLinkMessages.First(message => message.Type == "stateSend").Message["omsiData"]!;
            // These are the omsiData fields taken from the fixture bus, compared as strings.
            Assert.Equal(("Hloubětín", "3303", "177", "5", "+1:30"),
                ((string?)data["zastavka"], (string?)data["evidencni_cislo"], (string?)data["linka"], (string?)data["poradi"], (string?)data["odchylka"]));
            await CloseMenuAsync(menu);
            // Closing the menu has to end the link, which empties the server's user list.
            Assert.True(await WaitForAsync(() => server.LiveLinkUsers.Count == 0));
        });
    }

    [Fact]
    public void Dispatcher_message_reaches_the_bus_and_other_drivers_go_to_the_local_map()
    {
        using var server = StartServer();
        // The local map server receives the other drivers that the menu forwards.
        using var map = new MapServer();
        SignInAsync(server).GetAwaiter().GetResult();
        RunOnUi(async () =>
        {
            var menu = await OpenMenuAsync();
            ClickMultiplayer(menu);
            Assert.True(await WaitForAsync(() => server.LiveLinkUsers.Contains("ridic")));

            await server.SendDispatcherMessage("Vůz 3303: objížďka přes Kbely");
            string texture = Path.Combine(Omsi, "Vehicles", "ADUrbanway-Fam", "Texture", "dispecink");
            // The trace can be missing or empty at first, so an empty string is matched until the
            // hook records the dispecink_zprava value.
            Assert.True(await WaitForAsync(() => Regex.IsMatch(File.Exists(TracePath) ? File.ReadAllText(TracePath) : "", @"dispecink_zprava = \d+")));
            // The traced number names the image file zprava{number}.png in the dispecink texture
            // folder.
            string number = Regex.Match(File.ReadAllText(TracePath), @"dispecink_zprava = (\d+)").Groups[1].Value;
            using (var image = new Bitmap(Path.Combine(texture, $"zprava{number}.png")))
            {
                Assert.Equal((512, 256), (image.Width, image.Height));
                // A red channel above 128 at any of x 20–119 on row 25 shows that text was drawn
                // into the image.
                Assert.Contains(Enumerable.Range(0, 100), x => image.GetPixel(20 + x, 25).R > 128);
            }

            // petr carries every field; jana lacks the line, stops and most flags, which tests the
            // defaults.
            await server.SendMapaPidData(JArray.Parse("""
                [ { "userHelper__user__username": "petr", "lat": 50.1, "lon": 14.45, "rotace1": 90, "linkospoj": "1771",
                    "seznam": "Hloubětín|Kbely", "posledni": 3, "pristi": "Kbely", "typ": "SOR NB 18", "dopravce": "DP Praha",
                    "vuzobeh": "#1001 na 177/1", "nizkopodlazni": true, "kartou": false, "klimatizovano": true, "eco": false,
                    "usb": true, "mapapiddelay": 60, "casy": "Z1: 08:00:00" },
                  { "userHelper__user__username": "jana", "lat": 50.07, "lon": 14.5, "rotace1": 180, "nizkopodlazni": false,
                    "mapapiddelay": -30 } ]
                """));
            Assert.True(await WaitForAsync(() => map.Positions.Count == 2));
            // Keys are renamed (rotace1 to bear, linkospoj to link, seznam to stops, mapapiddelay
            // to delay), booleans become 1 or 0, and the order of keys is fixed.
            Assert.Equal("user=petr lat=50.1 lon=14.45 bear=90 link=1771 stops=Hloubětín|Kbely posledni=3 pristi=Kbely typ=SOR NB 18 " +
                         "dopravce=DP Praha vuzobeh=#1001 na 177/1 nizkopodlazni=1 kartou=0 klimatizovano=1 eco=0 usb=1 delay=60 casy=Z1: 08:00:00",
                string.Join(" ", map.Positions[0].Select(pair => pair.Key + "=" + pair.Value)));
            // Missing fields come out as an empty link and nizkopodlazni "0", while the given
            // delay of −30 passes through.
            Assert.Equal(("jana", "50.07", "14.5", "", "0", "-30"),
                (map.Positions[1]["user"], map.Positions[1]["lat"], map.Positions[1]["lon"], map.Positions[1]["link"],
                 map.Positions[1]["nizkopodlazni"], map.Positions[1]["delay"]));
            await CloseMenuAsync(menu);
        });
    }

    [Fact]
    public void With_the_server_gone_the_link_ends_and_the_next_start_reports_the_failure()
    {
        // No using here, because the test disposes the server itself partway through.
        var server = StartServer();
        SignInAsync(server).GetAwaiter().GetResult();
        RunOnUi(async () =>
        {
            var menu = await OpenMenuAsync();
            ClickMultiplayer(menu);
            Assert.True(await WaitForAsync(() => server.LiveLinkUsers.Count == 1));

            server.Dispose();
            // The menu's private sender field returns to null once the link has ended.
            Assert.True(await WaitForAsync(() => Field<object?>(menu, "MessagesFromOmsiSender") is null));
            // The box watcher is started before the click so it catches the box that the click
            // shows; it is awaited afterwards.
            var failure = AnswerMessageBox();
            ClickMultiplayer(menu);
            Assert.StartsWith("Spojení se serverem se nepodařilo: ", await failure);
            // A failed start leaves no sender behind.
            Assert.True(await WaitForAsync(() => Field<object?>(menu, "MessagesFromOmsiSender") is null));
            await CloseMenuAsync(menu);
        });
    }

    [Fact]
    public void Driving_100_m_sends_a_position_every_25_m_to_the_local_map_and_the_pass_goes_on_without_it()
    {
        // No server here: a literal token is enough, because only the local map receives anything.
        UserSession.EstablishAuthenticatedSession("token", "ridic", null, false);
        // Not a using declaration, because the variable is replaced by a second map partway
        // through and disposed at the end.
        var map = new MapServer();
        (int TileX, int TileY, double X, double Z)[] route =
        [
            (2631, 10579, 44.31182, 270.2805),
            (2631, 10579, 74.31182, 270.2805),
            (2631, 10579, 104.31182, 270.2805),
            (2632, 10579, 2.31182, 270.2805)
        ];
        RunOnUi(async () =>
        {
            var menu = await OpenMenuAsync();
            for (int step = 0; step < route.Length; step++)
            {
                Bus["tile"] = new JArray(route[step].TileX, route[step].TileY);
                Bus["position"] = new JArray(route[step].X, 0, route[step].Z);
                // The counter goes 30, 60, 90 and 120 m, and each step passes exactly one 25 m
                // mark (25, 50, 75, 100), so one new position is expected per step.
                Bus["vars"]!["kmcounter_m"] = 30 * (step + 1);
                Save();
                Assert.True(await WaitForAsync(() => map.Positions.Count == step + 1), $"no position after {30 * (step + 1)} m");
            }

            var (latitude, longitude) = (double.Parse(map.Positions[0]["lat"]), double.Parse(map.Positions[0]["lon"]));
            // The first point is checked against fixed coordinates to six decimals; the later
            // points are checked against the converter.
            Assert.Equal((50.133572, 14.453135), (Math.Round(latitude, 6), Math.Round(longitude, 6)));
            for (int step = 1; step < route.Length; step++)
            {
                // The doubles are cast to decimal because ToWgs84 takes decimal game metres.
                var expected = OmsiGeoConverter.ToWgs84(route[step].TileX, route[step].TileY, (decimal)route[step].X, (decimal)route[step].Z);
                Assert.Equal(((double)expected.latitude, (double)expected.longitude),
                    (double.Parse(map.Positions[step]["lat"]), double.Parse(map.Positions[step]["lon"])), new CoordinateComparer());
            }
            // These values come from the fixture bus, apart from the user set at the top of the
            // test.
            Assert.Equal(("ridic", "1771", "#3303 na 177/5", "90", "1", "90"),
                (map.Positions[0]["user"], map.Positions[0]["link"], map.Positions[0]["vuzobeh"], map.Positions[0]["bear"],
                 map.Positions[0]["nizkopodlazni"], map.Positions[0]["delay"]));
            Assert.StartsWith("Z1: 08:0", map.Positions[0]["casy"]);

            // With the map gone, 150 m passes the 125 and 150 m marks while nobody is listening.
            map.Dispose();
            Bus["vars"]!["kmcounter_m"] = 150;
            Save();
            // 2.5 s gives the position pass time to try, and fail, to send while the map is down.
            await Task.Delay(2500);
            map = new MapServer();
            // 180 m passes the 175 m mark, so the new map should receive exactly one position if
            // the pass kept running.
            Bus["vars"]!["kmcounter_m"] = 180;
            Bus["position"] = new JArray(32.31182, 0, 270.2805);
            Save();
            Assert.True(await WaitForAsync(() => map.Positions.Count == 1), "the pass stopped without the map server");
            await CloseMenuAsync(menu);
        });
        // This disposes the second map; the first was disposed inside the test.
        map.Dispose();
    }

    private sealed class CoordinateComparer : IEqualityComparer<(double, double)>
    {
        /// <summary>
        /// Treats two coordinate pairs as equal when each component differs by less than 1e-9
        /// degrees.
        /// </summary>
        public bool Equals((double, double) x, (double, double) y) =>
            Math.Abs(x.Item1 - y.Item1) < 1e-9 && Math.Abs(x.Item2 - y.Item2) < 1e-9;

        /// <summary>
        /// A constant hash keeps hashing consistent with the tolerant Equals, since pairs that
        /// count as equal can have different exact values.
        /// </summary>
        public int GetHashCode((double, double) obj) => 0;
    }

    [Fact]
    public void Update_form_lists_the_products_downloads_public_versions_and_private_ones_only_when_granted()
    {
        using var server = StartServer();
        // The form reads the installed version of the first product from this text file in the
        // OMSI folder.
        File.WriteAllText(Path.Combine(Omsi, "Pražská severojižní valnerel_version.txt"), "0.9.0");
        SignInAsync(server).GetAwaiter().GetResult();
        RunOnUi(async () =>
        {
            using var form = new UpdateForm();
            form.Show();
            var products = Field<ComboBox>(form, "cmbProducts");
            var versions = Field<ListBox>(form, "lstVersions");
            var installed = Field<Label>(form, "lblInstalled");
            var status = Field<Label>(form, "lblStatus");
            var download = Field<UI.ModernButton>(form, "btnDownload");
            // Two listed versions mean the product list and the versions of the first product have
            // both loaded.
            Assert.True(await WaitForAsync(() => versions.Items.Count == 2));
            Assert.Equal(["Pražská severojižní valnerel", "Iveco Urbanway 18 Mild Hybrid"], products.Items.Cast<object>().Select(item => item.ToString()));
            Assert.Equal("Nainstalovaná verze: 0.9.0", installed.Text);

            versions.SelectedIndex = 0;
            // Item 0 is the public version, which downloads without any grant.
            download.PerformClick();
            Assert.True(await WaitForAsync(() => status.Text.StartsWith("Staženo: ")), status.Text);
            var published = (Updater.ProductVersion)versions.Items[0];
            // The status text ends with the local path of the downloaded file.
            byte[] file = File.ReadAllBytes(status.Text.Substring("Staženo: ".Length));
            using (var sha256 = SHA256.Create())
                Assert.Equal((published.size_bytes, published.sha256), (file.LongLength, string.Concat(sha256.ComputeHash(file).Select(value => value.ToString("x2")))));
            Assert.Equal(100, Field<ProgressBar>(form, "progressBar").Value);
            Assert.Equal("Nainstalovaná verze: 1.0.0", installed.Text);
            // The install is recorded in versions.json under the product key "valnerel".
            Assert.Equal("1.0.0", (string)JObject.Parse(File.ReadAllText(versionsFile))["valnerel"]!["version_string"]!);

            // Item 1 is the private version; the account has not been granted it yet.
            versions.SelectedIndex = 1;
            var refusal = AnswerMessageBox();
            download.PerformClick();
            // The server answers Forbidden, and the form shows that status in a message box.
            Assert.Equal("Server vrátil neočekávanou odpověď (status: Forbidden)", await refusal);
            Assert.True(await WaitForAsync(() => status.Text == "K této verzi nemáte práva."));
            // A refused download leaves no zip in the Downloads folder.
            Assert.False(File.Exists(Path.Combine(AppPaths.DataDirectory, "Downloads", "valnerel_1.1.0.zip")));

            server.GrantProduct("ridic", "valnerel");
            // The same selection is retried once the grant exists on the server.
            download.PerformClick();
            Assert.True(await WaitForAsync(() => status.Text.EndsWith("valnerel_1.1.0.zip")), status.Text);
            Assert.Equal("Nainstalovaná verze: 1.1.0", installed.Text);
        });
    }

    [Fact]
    public void Update_form_without_the_server_says_the_products_could_not_be_loaded()
    {
        // A closed port makes the product request fail to connect; Dispose clears this variable
        // again.
        Environment.SetEnvironmentVariable("RALMETO_SERVER", $"http://127.0.0.1:{ClosedPort()}/");
        RunOnUi(async () =>
        {
            using var form = new UpdateForm();
            form.Show();
            var status = Field<Label>(form, "lblStatus");
            Assert.True(await WaitForAsync(() => status.Text == "Seznam produktů se nepodařilo načíst ze serveru."), status.Text);
            // A failed load leaves the product list empty.
            Assert.Empty(Field<ComboBox>(form, "cmbProducts").Items);
        });
    }

    [Fact]
    public async Task Send_rate_limits_pass_20_state_messages_and_1_map_update_a_minute()
    {
        using var server = StartServer();
        await SignInAsync(server);
        // The handler is used directly, without the menu, so each send's result can be read.
        var link = new WebsocketHandler(ServerDefs.Resolve(ServerDefs.wsUrl));
        // The running task is kept so it can be awaited after stopWs.
        Task running = link.startWs();
        Assert.True(await WaitForAsync(() => server.LiveLinkUsers.Count == 1));

        var sent = new List<bool>();
        // 21 state messages: the 21st should be over the limit of 20 a minute.
        for (int i = 0; i < 21; i++)
            sent.Add(await link.SendMessage(new Dictionary<object, object> { ["type"] = "stateSend", ["omsiData"] = i }));
        // Two map updates: the first is within its own limit of one, the second is over it.
        for (int i = 0; i < 2; i++)
            sent.Add(await link.SendMessage(new Dictionary<object, object> { ["type"] = "mapaPidUpdate", ["data"] = i }));

        // The two message types have separate budgets: the 21st state message is refused while the
        // first map update still goes through.
        Assert.Equal([.. Enumerable.Repeat(true, 20), false, true, false], sent);
        // 21 arrivals (20 state messages and 1 map update) show that refused sends never reach the
        // server.
        Assert.True(await WaitForAsync(() => server.LiveLinkMessages.Count == 21));
        await link.stopWs();
        // Awaiting the loop after stopWs makes sure it has finished before the server is disposed.
        await running;
    }

    [Fact]
    public void Geo_conversion_puts_the_reference_points_at_their_coordinates_and_is_linear_between_them()
    {
        var first = OmsiGeoConverter.ToWgs84(2631, 10579, 44.31182m, 270.2805m);
        var second = OmsiGeoConverter.ToWgs84(2641, 10561, 11.54481m, 7.938164m);
        var third = OmsiGeoConverter.ToWgs84(2638, 10572, 327.9226m, 12.61636m);
        // Each point is checked to within 1e-7 decimal degrees.
        Assert.All(new[]
        {
            (first, (50.13357229903719m, 14.453134659322894m)),
            (second, (50.0677850m, 14.5076036m)),
            (third, (50.1065983m, 14.4955675m))
        }, point => Assert.True(Math.Abs(point.Item1.latitude - point.Item2.Item1) < 1e-7m && Math.Abs(point.Item1.longitude - point.Item2.Item2) < 1e-7m, point.ToString()));

        // Halfway between the first two points in game metres (tile 2636, 10570 + 27.928315, 139.109332).
        var middle = OmsiGeoConverter.ToWgs84(2636, 10570, 27.928315m, 139.109332m);
        // The midpoint in game metres mapping to the midpoint in latitude and longitude, to nine
        // decimals, shows the conversion is linear between the points.
        Assert.Equal((Math.Round((first.latitude + second.latitude) / 2, 9), Math.Round((first.longitude + second.longitude) / 2, 9)),
            (Math.Round(middle.latitude, 9), Math.Round(middle.longitude, 9)));
    }
}
