/*
 * Tests the destination panels, driver card and in-bus map through the main menu. It also checks
 * the panel renderer, the texture encoder, the panel fonts, the card service and the map route
 * loader directly. Each instance makes a temp OMSI folder and its own copy of panels/state.json.
 * It also binds a loopback UDP socket on a free port, which the saved settings name as the address
 * of all three LAN panels. The constructor saves settings with panels and map off, and tests that
 * need them call Settings again before building a Menu. Hook and WebView2 activity is read back
 * from trace files; the bus is changed through Bus and Save.
 */
using System.Drawing;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json.Nodes;
using RalmeTo.Mapy;
using RalmeTo.Services;

namespace RalmeTo.Tests;

/// <summary>
/// The destination panels, the driver card and the in-bus map, run through the main menu against the
/// OmsiHook, WebView2 and user32 stand-ins with a state file and an OMSI folder of the test's own; the
/// LAN panels are a UDP socket of the test.
/// </summary>
public class PanelsTests : IDisposable
{
    private readonly string folder = Path.Combine(Path.GetTempPath(), "ralmeto-panels-" + Guid.NewGuid().ToString("N"));
    private readonly JsonNode state = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "panels", "state.json")))!;
    /// <summary>
    /// Port 0 lets the OS choose a free port; Settings reads it back from LocalEndPoint.
    /// </summary>
    private readonly UdpClient lan = new(new IPEndPoint(IPAddress.Loopback, 0));

    public PanelsTests()
    {
        // Only ADUrbanway-Fam gets a Texture folder here; the card test still expects a card under
        // SOR NB/Texture.
        Directory.CreateDirectory(Path.Combine(Omsi, "Vehicles", "ADUrbanway-Fam", "Texture"));
        Directory.CreateDirectory(Path.Combine(Omsi, "Vehicles", "SOR NB"));
        AppPaths.EnsureCreated();
        File.WriteAllText(Path.Combine(AppPaths.DataDirectory, "omsi-path.txt"), Omsi);
        Environment.SetEnvironmentVariable("OMSIHOOK_STATE", StatePath);
        Environment.SetEnvironmentVariable("OMSIHOOK_TRACE", TracePath);
        Environment.SetEnvironmentVariable("WEBVIEW2_TRACE", WebTracePath);
        Settings(panels: false, map: false);
        // With a 10 s timeout, Receive throws a SocketException instead of hanging when no
        // datagram arrives.
        lan.Client.ReceiveTimeout = 10000;
        Save();
    }

    public void Dispose()
    {
        foreach (var name in new[] { "OMSIHOOK_STATE", "OMSIHOOK_TRACE", "WEBVIEW2_TRACE" })
            Environment.SetEnvironmentVariable(name, null);
        File.Delete(Path.Combine(AppPaths.DataDirectory, "omsi-path.txt"));
        LauncherSettingsStore.Save(new LauncherSettings());
        lan.Dispose();
        Directory.Delete(folder, true);
    }

    private string Omsi => Path.Combine(folder, "omsi");
    private string StatePath => Path.Combine(folder, "state.json");
    private string TracePath => Path.Combine(folder, "omsi.trace");
    private string WebTracePath => Path.Combine(folder, "web.trace");
    private JsonNode Bus => state["roadVehicles"]![0]!;

    /// <summary>
    /// Returns an empty string for a trace that does not exist yet, so polling before the first
    /// write does not throw.
    /// </summary>
    private static string Read(string path) => File.Exists(path) ? File.ReadAllText(path) : "";

    /// <summary>The menu's own pieces only: no companions or radio.</summary>
    private void Settings(bool panels, bool map) =>
        LauncherSettingsStore.Save(new LauncherSettings
        {
            PerfLabEnabled = false,
            SmartPreferenceEnabled = false,
            BoardingBalancerEnabled = false,
            CitelnaPrahaEnabled = false,
            RadioEnabled = false,
            ExternalPanelsEnabled = panels,
            ExternalPanelPhysicalEnabled = panels,
            ExternalPanelFrontAddress = "127.0.0.1",
            ExternalPanelSideAddress = "127.0.0.1",
            ExternalPanelRearAddress = "127.0.0.1",
            ExternalPanelPort = ((IPEndPoint)lan.Client.LocalEndPoint!).Port,
            InBusMapEnabled = map
        });

    /// <summary>Writes the state with a newer time, so the stand-in loads it again.</summary>
    private void Save()
    {
        File.WriteAllText(StatePath, state.ToJsonString());
        // The one-second step keeps each save newer than the last, even when saves follow each
        // other quickly.
        File.SetLastWriteTimeUtc(StatePath, DateTime.UtcNow.AddSeconds(1));
    }

    /// <summary>The next picture of that LAN panel: (width, height, dots).</summary>
    private (int Width, int Height, byte[] Dots) Receive(byte panel)
    {
        var sender = new IPEndPoint(IPAddress.Any, 0);
        while (true)
        {
            // A datagram holds the panel id in byte 0, the width in byte 1, the height in byte 2
            // and the dots after that; datagrams for other panels are skipped until one matches or
            // the timeout throws.
            byte[] datagram = lan.Receive(ref sender);
            if (datagram[0] == panel)
                return (datagram[1], datagram[2], datagram.Skip(3).ToArray());
        }
    }

    /// <summary>
    /// Rows are 170 dots wide, so for example Rows(m, 21, 21) takes bytes 3570 to 7139.
    /// </summary>
    private static byte[] Rows(byte[] matrix, int first, int count) => matrix.Skip(first * 170).Take(count * 170).ToArray();

    /// <summary>Waits for a form of that type (a message box: MessageBoxForm) and gives it.</summary>
    private static Form Opened(string typeName)
    {
        Form? opened = null;
        // The assignment inside the lambda keeps the form that was found; only visible forms
        // count.
        WaitFor(() => (opened = Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.GetType().Name == typeName && form.Visible)) is not null,
            typeName);
        return opened!;
    }

    [Fact]
    public void Panels_show_line_and_terminus_in_the_bus_and_on_the_lan_panels_page_the_via_stops_and_go_dark_without_power()
    {
        // Panels are turned on before the Menu is built.
        Settings(panels: true, map: false);
        var content = new ExternalPanelContentState("177", 177, "Letňany", "", "Letňany", 0, ["Kbely", "Čakovice", "", "", ""],
            false, false, false, true, false, false, false, false, false, false, false);
        // The expected frame is rendered at the start, before the first 3 s page change, so its
        // via line still shows the header.
        byte[] expected = new AutonomousExternalPanelRenderer().Render(content, DateTimeOffset.UtcNow).Pixels;

        using (var menu = new Menu())
        {
            var front = Receive(0);
            Assert.Equal((170, 21), (front.Width, front.Height));
            // The front panel gets rows 0–20 of the combined matrix and the side panel rows 21–41.
            Assert.Equal(Rows(expected, 0, 21), front.Dots);
            var side = Receive(1);
            Assert.Equal(Rows(expected, 21, 21), side.Dots);
            var rear = Receive(2);
            Assert.Equal((32, 21), (rear.Width, rear.Height));

            string trace = Read(TracePath);
            // The panel texture is the one created at 2048x512; its handle is the second word of
            // the trace line.
            string texture = trace.Split('\n').First(line => line.StartsWith("CreateD3DTexture") && line.Contains(" 2048x512 ")).Split(' ')[1];
            // 4194304 bytes is 2048 × 512 × 4 bytes per pixel, uploaded at level 0.
            Assert.Contains($"UpdateTexture {texture} level 0 (4194304 bytes)", trace);
            // Halving 2048 eleven times gives 1, so level 11 is the last 1x1 mip.
            Assert.Contains($"OmsiUpdateTexture {texture} level 11 1x1", trace);
            // Slot 1 of both script sections is pointed at the one panel texture.
            Assert.Contains($"(idCode 1001) [1] = {texture}", trace);
            Assert.Contains($"(idCode 1002) [1] = {texture}", trace);

            // 3 s later the via line shows the first stop; the destination stays.
            var paged = Receive(1);
            // The first 11 rows, the destination, stay the same, while the rows below them change
            // with the page.
            Assert.Equal(side.Dots.Take(11 * 170), paged.Dots.Take(11 * 170));
            Assert.NotEqual(side.Dots.Skip(11 * 170), paged.Dots.Skip(11 * 170));

            // The bus switches its panels off: every text blank, Matrix_Power 0.
            foreach (var name in new[] { "IBIS_terminus_namelcd", "IBIS_lcd_nextstop", "IBIS_lcd_stop1" })
                Bus["stringVars"]![name] = "";
            (Bus["vars"]!["mpc_linka"], Bus["vars"]!["kmenovalinka"], Bus["vars"]!["Matrix_Power"]) = (0, 0, 0);
            // Counting uploads before the save lets the later wait see a new one.
            int uploads = Read(TracePath).Split('\n').Count(line => line.StartsWith($"UpdateTexture {texture} "));
            Save();
            (int, int, byte[] Dots) dark;
            // Frames sent before the state reload can still be lit, so front frames are read until
            // one is all dark.
            do dark = Receive(0);
            while (dark.Dots.Any(dot => dot != 0));
            WaitFor(() => Read(TracePath).Split('\n').Count(line => line.StartsWith($"UpdateTexture {texture} ")) > uploads, "the dark texture");
        }

        // Closed: both sections have their own texture back.
        string closed = Read(TracePath);
        Assert.Contains("(idCode 1001) [1] = 0x2000", closed);
        Assert.Contains("(idCode 1002) [1] = 0x6000", closed);
    }

    [Fact]
    public void Driver_card_with_a_photo_lands_in_both_bus_folders_with_the_name_and_number()
    {
        string photo = Path.Combine(folder, "photo.png");
        using (var image = new Bitmap(120, 160))
        {
            using (var graphics = Graphics.FromImage(image))
                graphics.Clear(Color.Red);
            image.Save(photo);
        }

        // No Settings call: the card works with panels and map off.
        using var menu = new Menu();
        string message = FillDriverCard(menu, photo, "Jan", "Novák", "12345");

        string[] cards =
        [
            Path.Combine(Omsi, "Vehicles", "ADUrbanway-Fam", "Texture", "kartaridice.png"),
            Path.Combine(Omsi, "Vehicles", "SOR NB", "Texture", "kartaridice.png")
        ];
        // The message names only the first folder's card.
        Assert.Equal("Karta řidiče je uložená:\n" + cards[0], message);
        foreach (string card in cards)
        {
            using var saved = new Bitmap(card);
            Assert.Equal(new Size(1000, 639), saved.Size);
            // (245, 317) lies inside the photo window, so it keeps the red of the photo.
            Assert.Equal(Color.Red.ToArgb(), saved.GetPixel(245, 317).ToArgb());
            Assert.True(Dark(saved, new Rectangle(495, 100, 300, 100)), "the name is drawn");
            Assert.True(Dark(saved, new Rectangle(691, 400, 200, 60)), "the personal number is drawn");
        }
    }

    [Theory]
    [InlineData(false, "Jan", "path")]
    [InlineData(true, " ", "firstName")]
    public void Driver_card_without_photo_or_name_is_refused_by_the_service_and_nothing_is_saved(bool withPhoto, string firstName, string refusedParameter)
    {
        // An empty path with no photo is refused as "path"; a blank first name is refused as
        // "firstName".
        string photo = "";
        if (withPhoto)
        {
            photo = Path.Combine(folder, "photo.png");
            using var image = new Bitmap(10, 10);
            image.Save(photo);
        }

        using var menu = new Menu();
        string message = FillDriverCard(menu, photo, firstName, "Novák", "12345");

        Assert.StartsWith("Kartu řidiče se nepodařilo uložit: ", message);
        Assert.Contains(refusedParameter, message);
        // No PNG anywhere under Vehicles shows that nothing was written for either bus.
        Assert.Empty(Directory.GetFiles(Path.Combine(Omsi, "Vehicles"), "*.png", SearchOption.AllDirectories));
    }

    /// <summary>Clicks "Profil řidiče", fills the dialog, saves, and gives the message the menu shows.</summary>
    private static string FillDriverCard(Menu menu, string photo, string firstName, string lastName, string number)
    {
        // BeginInvoke queues the click on the UI thread without blocking this thread, which has to
        // keep running to fill in the modal dialog that the handler opens.
        menu.Form.BeginInvoke(new Action(() => typeof(MainMenuForm).GetMethod("btnDriverProfile_Click", BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(menu.Form, [null, EventArgs.Empty])));
        var dialog = (DriverCardDialog)Opened(nameof(DriverCardDialog));
        // The fields are set on the dialog's thread, and DialogResult OK closes it as its save
        // button would.
        dialog.Invoke(new Action(() =>
        {
            (dialog.PhotoPath, dialog.FirstName, dialog.LastName, dialog.PersonalNumber) = (photo, firstName, lastName, number);
            dialog.DialogResult = DialogResult.OK;
        }));
        Form box = Opened("MessageBoxForm");
        // The text is read from the box's private msgbox_text field before the box is closed.
        string text = Field<string>(box, "msgbox_text");
        box.Invoke(new Action(() => box.DialogResult = DialogResult.OK));
        return text;
    }

    private static bool Dark(Bitmap image, Rectangle area)
    {
        // Any single pixel with brightness below 0.3 counts as drawn, and the search stops there.
        for (int x = area.Left; x < area.Right; x++)
            for (int y = area.Top; y < area.Bottom; y++)
                if (image.GetPixel(x, y).GetBrightness() < 0.3f)
                    return true;
        return false;
    }

    [Fact]
    public void In_bus_map_opens_with_leaflet_and_the_route_follows_the_bus_on_script_textures_2_and_3_and_gives_them_back_on_close()
    {
        Settings(panels: false, map: true);
        static string Position(decimal x, decimal z)
        {
            var (lat, lon) = OmsiToGeo.OmsiGeoConverter.ToWgs84(2631, 10579, x, z);
            // Invariant culture writes the coordinates with a decimal point, as they appear in the
            // traced script calls.
            return $"updateBusPosition({lat.ToString(System.Globalization.CultureInfo.InvariantCulture)}, {lon.ToString(System.Globalization.CultureInfo.InvariantCulture)}, ";
        }

        using (var menu = new Menu())
        {
            WaitFor(() => Read(WebTracePath).Contains("setCombinedRoute("), "the route on the map");
            string web = Read(WebTracePath);
            Assert.Contains(Position(100, 200), web);
            // The route data starts with its "auto" part, and the first point's latitude begins
            // 50.1329.
            Assert.Contains("setCombinedRoute({\"auto\":[[50.1329", web);
            Assert.Equal("Mapa: v autobusu", OnUi(() => menu.Field<Control>("lblMapStatus").Text));
            // The page text is read from the WebView2 inside the private inBusMap control.
            string page = OnUi(() => Field<Microsoft.Web.WebView2.WinForms.WebView2>(menu.Field<mapa>("inBusMap"), "webView").CoreWebView2.DocumentText);
            Assert.Contains("Leaflet 1.9.4", page);
            // The page must not refer to unpkg.com for Leaflet.
            Assert.DoesNotContain("unpkg.com", page);

            // Moving x from 100 to 160 shifts the bus; the marker call should follow with the new
            // coordinates.
            Bus["position"] = new JsonArray(160, 0, 200);
            Save();
            WaitFor(() => Read(WebTracePath).Contains(Position(160, 200)), "the marker to follow the bus");

            string[] Created() => Read(TracePath).Split('\n').Where(line => line.StartsWith("CreateD3DTexture") && line.Contains(" 772x600 "))
                .Select(line => line.Split(' ')[1]).ToArray();
            // Two 772x600 textures are created: the first for slot 2, the map, and the second for
            // slot 3, the LCD.
            WaitFor(() => Created().Length == 2, "the two map textures");
            string[] created = Created();
            WaitFor(() => Read(TracePath).Contains($"(idCode 1001) [2] = {created[0]}") && Read(TracePath).Contains($"(idCode 1001) [3] = {created[1]}"),
                "the map on slot 2 and the LCD on slot 3");
            // 1852800 bytes is 772 × 600 × 4.
            Assert.Contains($"UpdateTexture {created[0]} level 0 (1852800 bytes)", Read(TracePath));
        }

        // Closing the menu waited for the map to give the slots back.
        string closed = Read(TracePath);
        Assert.Contains("(idCode 1001) [2] = 0x3000", closed);
        Assert.Contains("(idCode 1001) [3] = 0x4000", closed);
    }

    [Fact]
    public void Bus_whose_script_has_no_panel_slot_is_left_alone()
    {
        // A single script texture entry gives this bus no slot for the panel.
        Bus["scriptTextures"] = new JsonArray(4096);
        Save();
        using var handler = new OmsiHookHandler();
        Assert.True(handler.AttachToOmsi().Wait(TimeSpan.FromSeconds(10)));

        // The buffer is the full 2048 × 512 × 4 byte panel texture.
        var result = handler.PublishInGamePanelTextureAsync(new byte[2048 * 512 * 4], CancellationToken.None).GetAwaiter().GetResult();

        // Both vehicle parts are found, no texture is shared, a reload is asked for, and nothing
        // is published.
        Assert.Equal((2, 0, true, false), (result.VehicleParts, result.UniqueTextures, result.NeedsVehicleReload, result.Published));
        Assert.DoesNotContain("SetScriptTexture", Read(TracePath));
        Assert.DoesNotContain("CreateD3DTexture", Read(TracePath));
    }

    [Fact]
    public void Via_stops_page_every_3_s_from_the_header_and_restart_when_the_stops_change()
    {
        // One renderer is used for every call, because the paging depends on what it has already
        // shown.
        var renderer = new AutonomousExternalPanelRenderer();
        var start = DateTimeOffset.UtcNow;
        // "Alfa" appears twice and the list ends with an empty entry, to test how duplicates and
        // blanks are handled.
        var content = new ExternalPanelContentState("9", 9, "Sídliště", "", "", 0, ["Alfa", "Beta", "Alfa", ""],
            false, false, false, true, false, false, false, false, false, false, false);
        // The via line: rows 32–41 right of the line number box.
        byte[] ViaLine(byte[] matrix) => Rows(matrix, 32, 10).Where((_, i) => i % 170 is >= 32 and < 128).ToArray();
        // Renders the content at the given number of seconds after start and keeps only the via
        // line.
        byte[] Via(ExternalPanelContentState shown, double seconds) => ViaLine(renderer.Render(shown, start.AddSeconds(seconds)).Pixels);
        // A stop's own page: the first page after the header for a list of that stop alone.
        byte[] Text(string stop)
        {
            var alone = new AutonomousExternalPanelRenderer();
            // The first render at start shows the header, so the render 3 s later shows the page
            // of that one stop.
            alone.Render(content with { UpcomingStops = [stop] }, start);
            return ViaLine(alone.Render(content with { UpcomingStops = [stop] }, start.AddSeconds(3)).Pixels);
        }

        byte[] header = Via(content, 0);
        // The header holds through 2.9 s; the first stop's page starts at 3 s.
        Assert.Equal(header, Via(content, 2.9));
        Assert.Equal(Text("Alfa"), Via(content, 3));
        // At 6 s the page moves to Beta; with the duplicate Alfa and the blank left out, the cycle
        // is header, Alfa, Beta, so it is back at the header at 9 s.
        Assert.Equal(Text("Beta"), Via(content, 6));
        // A repeated stop is shown once, so the pages go round after two stops.
        Assert.Equal(header, Via(content, 9));
        // A new stop list restarts the paging at the header, even though 10 s is one second into
        // the Alfa page.
        Assert.Equal(header, Via(content with { UpcomingStops = ["Gama"] }, 10));
        // Lines 900 and up show no via stops.
        Assert.All(Via(content with { LineNumber = 901 }, 12), dot => Assert.Equal(0, dot));
    }

    [Fact]
    public void Encoded_texture_has_a_6_px_white_dot_on_an_8_px_pitch_per_lit_dot_with_brightness_in_alpha_and_is_dark_without_power()
    {
        var dots = new byte[170 * 42];
        // Dot (2, 1) at full brightness maps to the 6 px block at x 16–21, y 8–13, since each dot
        // has an 8 px pitch.
        dots[1 * 170 + 2] = 255;
        // Dot (169, 41) at brightness 128 puts 128 in the alpha of every pixel of its block.
        dots[41 * 170 + 169] = 128;
        var encoder = new OmsiMatrixTextureEncoder();
        byte[] Pixel(byte[] texture, int x, int y) => texture.Skip((y * 2048 + x) * 4).Take(4).ToArray();

        byte[] lit = encoder.Encode(new ExternalPanelFrame(dots, false, false, true)).ToArray();
        Assert.Equal(new byte[] { 255, 255, 255, 255 }, Pixel(lit, 16, 8));
        Assert.Equal(new byte[] { 255, 255, 255, 255 }, Pixel(lit, 21, 13));
        // (22, 13) and (21, 14) lie in the 2 px gap just past the lit block.
        Assert.Equal(new byte[4], Pixel(lit, 22, 13));
        Assert.Equal(new byte[4], Pixel(lit, 21, 14));
        Assert.Equal(new byte[] { 255, 255, 255, 128 }, Pixel(lit, 169 * 8 + 5, 41 * 8 + 5));
        // Two lit dots of 6 × 6 pixels each give 72 pixels with non-zero alpha.
        Assert.Equal(2 * 36, Enumerable.Range(0, 2048 * 512).Count(i => lit[i * 4 + 3] != 0));

        Assert.All(encoder.Encode(new ExternalPanelFrame(dots, false, false, false)), value => Assert.Equal(0, value));
        // A dot array of the wrong length is rejected.
        Assert.Throws<ArgumentException>(() => encoder.Encode(new ExternalPanelFrame(new byte[10], false, false, true)));
    }

    [Fact]
    public void Every_panel_font_draws_digits_letters_the_czech_letters_and_the_metro_marks()
    {
        var catalog = DppPanelFontCatalog.Instance;
        // Fonts 0 to 8 are checked, nine in all.
        foreach (int font in Enumerable.Range(0, 9))
        {
            foreach (char letter in "09AZaz ÁČĎÉĚÍŇÓŘŠŤÚŮÝŽáčďéěíňóřšťúůýžÄÖÜäöüⒶⒷⒸ")
                Assert.True(catalog.Measure(font, letter.ToString(), 1) > 0, $"font {font} has no '{letter}'");
            Assert.True(catalog.TryGetGlyph(font, new System.Text.Rune('A'), out var glyph));
            // Fonts 0–2 are 10 dots high and the others 19.
            Assert.Equal(font < 3 ? 10 : 19, glyph.Height);
            // An accented letter shows its mark: its glyph is not its base letter's.
            foreach (char letter in "ÁČĎÉĚÍŇÓŘŠŤÚŮÝŽáčďéěíňóřšťúůýžÄÖÜäöü")
            {
                catalog.TryGetGlyph(font, new System.Text.Rune(letter), out var accented);
                // The first character of the FormD form of an accented letter is its base letter.
                catalog.TryGetGlyph(font, new System.Text.Rune(letter.ToString().Normalize(System.Text.NormalizationForm.FormD)[0]), out var plain);
                Assert.False(accented.Width == plain.Width && accented.Pixels.SequenceEqual(plain.Pixels), $"font {font} draws '{letter}' as its base letter");
            }
        }

        Assert.Equal(0, catalog.Measure(3, "€", 2));
        // Widths add up with one spacing between drawn glyphs; a glyph the fonts lack takes none.
        Assert.Equal(catalog.Measure(3, "A", 2) + 2 + catalog.Measure(3, "B", 2), catalog.Measure(3, "A€B", 2));
    }

    [Fact]
    public void Card_puts_the_photo_stretched_into_its_window_under_the_template_and_takes_only_a_1000_by_639_template()
    {
        using var photo = new Bitmap(50, 50);
        using (var graphics = Graphics.FromImage(photo))
            graphics.Clear(Color.Blue);
        using var template = new Bitmap(DriverCardService.GetBundledTemplatePath());

        using var card = DriverCardService.RenderCard(photo, template, "Jan", "Novák", "1");

        // The 50 × 50 photo is stretched so that its blue reaches both corners of the window.
        Assert.Equal(Color.Blue.ToArgb(), card.GetPixel(36, 52).ToArgb());
        Assert.Equal(Color.Blue.ToArgb(), card.GetPixel(453, 582).ToArgb());
        // Just outside those corners the template stays white.
        Assert.Equal(Color.White.ToArgb(), card.GetPixel(33, 49).ToArgb());
        Assert.Equal(Color.White.ToArgb(), card.GetPixel(457, 586).ToArgb());
        using var small = new Bitmap(999, 639);
        // A template only one pixel narrower than 1000 × 639 is already refused.
        Assert.Throws<InvalidDataException>(() => DriverCardService.RenderCard(photo, small, "Jan", "Novák", "1"));
    }

    [Fact]
    public void Map_route_is_read_in_shape_order_as_lat_lon_and_a_bad_or_missing_file_is_an_empty_route_for_the_session()
    {
        // The route files are written into the real svgpid folder under the test output, so the
        // finally block removes them.
        string routes = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "mapaPidExecutable", "svgpid");
        string Feature(int sequence, string lon, string lat) =>
            $"{{\"properties\":{{\"shape_pt_sequence\":{sequence}}},\"geometry\":{{\"coordinates\":[{lon},{lat}]}}}}";
        // The features are written out of order, and each has coordinates as [lon, lat]; the route
        // must come back sorted by sequence as [lat, lon].
        File.WriteAllText(Path.Combine(routes, "99991.json"), $"{{\"features\":[{Feature(2, "14.2", "50.2")},{Feature(1, "14.1", "50.1")},{Feature(3, "14.3", "50.3")}]}}");
        // The second feature has no geometry, so the whole route loads as empty.
        File.WriteAllText(Path.Combine(routes, "99992.json"), $"{{\"features\":[{Feature(1, "14.1", "50.1")},{{\"properties\":{{}}}}]}}");
        try
        {
            // mapa is a control, so it is built on the UI thread; the lambda returns true only
            // because OnUi needs a value.
            OnUi(() =>
            {
                using var map = new mapa(new Form1());
                CombinedRouteData Load(string key) =>
                    (CombinedRouteData)typeof(mapa).GetMethod("LoadOrGetRoute", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(map, [key])!;

                var route = Load("99991");
                Assert.Equal(new[] { new[] { 50.1, 14.1 }, new[] { 50.2, 14.2 }, new[] { 50.3, 14.3 } }, route.auto);
                Assert.Empty(route.manual);
                Assert.Empty(Load("99992").auto);
                // A missing file gives an empty route.
                Assert.Empty(Load("99993").auto);
                File.WriteAllText(Path.Combine(routes, "99993.json"), $"{{\"features\":[{Feature(1, "14.1", "50.1")}]}}");
                // The file written after the first load is not read: the empty result is kept for
                // this map's session.
                Assert.Empty(Load("99993").auto);
                return true;
            });
        }
        finally
        {
            foreach (string key in new[] { "99991", "99992", "99993" })
                File.Delete(Path.Combine(routes, key + ".json"));
        }
    }
}
