/*
 * Hosts a Leaflet map in a WebView2 control inside an invisible, off-screen form, and feeds two
 * script textures of the bus that OmsiHook attaches to. The order is fixed: Shown initialises
 * WebView2 and loads the page; NavigationCompleted attaches the hook, finds the camera and starts
 * both timers. A 100 ms timer reads the player vehicle, converts its position to WGS84 and pushes
 * script calls into the page, drawing route lines whenever the route key changes. A 40 ms timer
 * captures the window, pixelates it according to the camera's field of view and uploads it to one
 * texture, with a snapshot of the LCD form in the other. Closing the form stops the timers,
 * releases both textures, disposes the LCD form and the hook, and then completes
 * ShutdownCompletion.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using OmsiHook;
using System.Collections.Generic;
using RalmeTo.Services;

namespace RalmeTo.Mapy
{
    /// <summary>
    /// The form is shown but never visible. Its own window is the render surface that PrintWindow
    /// captures for the texture.
    /// </summary>
    public  class mapa : Form
    {
        /// <summary>
        /// Script texture slot that receives the captured map image. Slot ST_INDEX1 receives the
        /// LCD snapshot.
        /// </summary>
        const int ST_INDEX = 2;
        const int ST_INDEX1 = 3;
        /// <summary>
        /// Read once in the constructor, which also forces handle creation. The thread-pool capture
        /// callback then uses only this stored value.
        /// </summary>
        readonly IntPtr windowHandle;
        OmsiHook.OmsiHook omsi = new OmsiHook.OmsiHook();
        DXTextureManager textureManager = new DXTextureManager();
        DXTextureManager textureManager1 = new DXTextureManager();
        private WebView2 webView;
        private System.Timers.Timer gpsTimer;
        private System.Threading.Timer updateTimer;
        /// <summary>
        /// Pixel buffers reused across uploads and reallocated only when the frame size changes.
        /// </summary>
        private byte[] buffer, buffer1;
        private volatile bool isWebViewReady = false;
        private object cameraObj;
        private System.Reflection.PropertyInfo sichtwinkelProp;
        /// <summary>
        /// 1.0 means no pixelation. It is recalculated from the field of view on each capture and
        /// keeps its last value if reading the camera fails.
        /// </summary>
        private double downscaleFactor = 1.0;
        private OmsiRoadVehicleInst vehicle;
        private readonly Form1 _lcdForm;

        /// <summary>
        /// The Shown handler replaces {{BASE64}}, and the result then goes through
        /// LeafletAssets.InlineInto. When str and vys are both 0, updateBusPosition pans a whole
        /// view width or height once the marker leaves the view. Otherwise it pans at most one 256
        /// px tile per axis per call toward the str/vys counters, with y inverted. For example,
        /// lastStr 0 and str 3 gives three successive calls that each pan 256 px right.
        /// setCombinedRoute always removes the previous lines before drawing.
        /// </summary>
        private const string HtmlTemplate = @"
<!DOCTYPE html>
<html>
<head>
  <meta charset='utf-8' />
  <title>Mapa MHD trasa</title>
  <style>html, body, #map { height:100%; margin:0; }</style>
  <style>{{LEAFLET_CSS}}</style>
  <script>{{LEAFLET_JS}}</script>
</head>
<body>
<div id='map'></div>
<script>
  // 1) Inicializace mapy
  const map = L.map('map', { zoomControl:false }).setView([50.135,14.425],17);
  L.tileLayer('https://{s}.tile.openstreetmap.org/{z}/{x}/{y}.png',
    { maxZoom:19, attribution:'&copy; OpenStreetMap contributors' }).addTo(map);

  // 2) Ikona autobusu
  const busIcon = L.divIcon({
    html:`<img id='bus-icon' src='{{BASE64}}' style='width:55px;height:55px;transform-origin:center center;'>`,
    className:'bus-icon-wrapper', iconSize:[25,25], iconAnchor:[12,12]
  });
  window.busMarker = L.marker([50.087,14.421],{icon:busIcon}).addTo(map);

  // 3) Držet reference na vykreslené trasy (automatická i manuální)
  window.autoLine = null;
  window.manualLines = [];

  // 4) Funkce pro update polohy autobusu (ponecháno beze změny)
  let lastStr=0, lastVys=0; 
  const tile=256;
  window.updateBusPosition = function(lat, lon, rot, str, vys, zoom) {
    busMarker.setLatLng([lat, lon]);
    if (Number.isFinite(zoom) && map.getZoom() != zoom) {
      map.setZoom(zoom);
    }
    document.getElementById('bus-icon').style.transform = `rotate(${rot}deg)`;

    if (str === 0 && vys === 0) {
      const p = map.latLngToContainerPoint([lat,lon]);
      const s = map.getSize();
      let dx = 0, dy = 0;
      if (p.x > s.x) dx = s.x;
      if (p.x < 0)   dx = -s.x;
      if (p.y > s.y) dy = s.y;
      if (p.y < 0)   dy = -s.y;
      if (dx || dy) {
        map.panBy([dx, dy], { animate:false });
      }
      lastStr = 0; lastVys = 0;
      return;
    }
    const dx = Math.sign(str - lastStr), dy = Math.sign(vys - lastVys);
    if (dx || dy) {
      map.panBy([dx * tile, dy * tile * -1], { animate:false });
      lastStr += dx; lastVys += dy;
    }
  };

  // 5) Funkce pro vykreslení trasy z CombinedRouteData
  window.setCombinedRoute = function(data) {
    // 5a) -- nejprve odstraníme starou auto-trasu (pokud existuje)
    if (window.autoLine) {
      map.removeLayer(window.autoLine);
      window.autoLine = null;
    }

    // 5b) -- odstraníme všechny předchozí manuální úseky
    if (window.manualLines && window.manualLines.length) {
      window.manualLines.forEach(l => map.removeLayer(l));
    }
    window.manualLines = [];

    // 5c) -- vykreslit automatickou trasu (data.auto)
    if (data.auto && data.auto.length) {
      // Připravíme pole L.LatLng
      const latlngs = data.auto.map(p => L.latLng(p[0], p[1]));
      // Nakreslíme červenou čáru (automatická trasa)
      window.autoLine = L.polyline(latlngs, {
        color: '#ff0000',
        weight: 5,
        opacity: 0.7
      }).addTo(map);
      // Můžeme trochu přiblížit, aby to sedělo
      map.fitBounds(window.autoLine.getBounds(), { padding: [20,20] });
    }

    // 5d) -- vykreslit manuální úseky (data.manual)
    if (data.manual && data.manual.length) {
      data.manual.forEach(seg => {
        const segLatLngs = seg.map(p => L.latLng(p[0], p[1]));
        const line = L.polyline(segLatLngs, {
          color: '#0000ff',
          weight: 4,
          opacity: 0.8
        }).addTo(map);
        window.manualLines.push(line);
      });
    }
  };
</script>
</body>
</html>";
        /// <summary>
        /// A route file is found here by its route key plus ".json".
        /// </summary>
        private readonly string routesDirectory = Path.Combine(
    AppDomain.CurrentDomain.BaseDirectory,
    "mapaPidExecutable/svgpid");

        // 1) cache pro už načtené trasy (klíč "mpc_linka+mpc_trasa")
        private readonly Dictionary<string, CombinedRouteData> routeCache = new Dictionary<string, CombinedRouteData>();

        // 2) klíč poslední trasy
        private string lastRouteKey = null;
        /// <summary>
        /// The fixed 772×600 size is what the window capture returns, so it becomes the texture
        /// size. Opacity 0, no taskbar entry and a position far off-screen keep the form out of
        /// sight.
        /// </summary>
        public mapa( Form1 lcdForm)
        {
            InitializeComponent();
            this.FormBorderStyle = FormBorderStyle.None;
            this.Text = "Live ScriptTexture Feed";
            this.Width = 772;
            this.Height = 600;
            this.Opacity = 0;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.Manual;
            this.Location = new Point(-32000, -32000);
            windowHandle = this.Handle;
            _lcdForm = lcdForm;


            webView = new WebView2 { Dock = DockStyle.Fill };
            Controls.Add(webView);

            // WebView2 initialisation waits until the form is shown. If the runtime is missing,
            // Close runs the same OnFormClosed cleanup, which completes ShutdownCompletion.
            this.Shown += async (_, e) =>
            {

                try
                {
                    await webView.EnsureCoreWebView2Async();
                }
                catch
                {
                    MessageBox.Show("Nenašel jsem na tvém počítači edge webview. Nebude ti fungovat mapa v autobusu.", "Upozornění", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    this.Close();
                    return;
                }
                string ikonaPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sipka.png");
                // Without the icon the page never loads, so the hook is never attached and no
                // timer starts, yet the form stays open.
                if (!File.Exists(ikonaPath))
                {
                    MessageBox.Show($"Nebyla nalezena ikona sipka.png v {ikonaPath}");
                    return;
                }

                // The icon is embedded as a data URI, so the page needs no file access.
                string ikonaBase64 = "data:image/png;base64," + Convert.ToBase64String(File.ReadAllBytes(ikonaPath));
                webView.CoreWebView2.NavigateToString(
                    LeafletAssets.InlineInto(HtmlTemplate.Replace("{{BASE64}}", ikonaBase64))
                );
                webView.CoreWebView2.NavigationCompleted += WebView_NavigationCompleted;
            };
        }
        /// <summary>
        /// Runs on the UI thread after the page loads. Any failure while attaching or starting the
        /// timers is reported in a message box, and the form then stays without live updates.
        /// </summary>
        private async void WebView_NavigationCompleted(object _, Microsoft.Web.WebView2.Core.CoreWebView2NavigationCompletedEventArgs __)
        {
            Debug.WriteLine("[DIAG] WebView_NavigationCompleted: HTML bylo načteno.");
            // Unsubscribing first means a later navigation cannot attach the hook a second time.
            webView.CoreWebView2.NavigationCompleted -= WebView_NavigationCompleted;

            try
            {
                await omsi.AttachToOMSI(true);
                Debug.WriteLine("[DIAG] Připojeno k OMSI.");

                textureManager.Init(omsi);
                textureManager1.Init(omsi);
                // The vehicle is read only once, here. If it is null, every GpsLoop tick returns
                // at once.
                vehicle = omsi.Globals.PlayerVehicle;
                Debug.WriteLine("[DIAG] OmsiHook a TextureManager inicializovány.");

                var sceneryType = omsi.Globals.GetType();
                // Takes the first property on Globals whose type name contains "OmsiCamera",
                // ignoring case. It then tries three property names in order. If none is found,
                // sichtwinkelProp stays null and downscaleFactor remains 1.0.
                cameraObj = sceneryType.GetProperties()
                    .FirstOrDefault(p => p.PropertyType.Name.Contains("OmsiCamera", StringComparison.OrdinalIgnoreCase))
                    ?.GetValue(omsi.Globals);
                sichtwinkelProp = cameraObj?.GetType().GetProperty("Sichtwinkel")
                                 ?? cameraObj?.GetType().GetProperty("Fov")
                                 ?? cameraObj?.GetType().GetProperty("FieldOfView");

                this.isWebViewReady = true;
                Debug.WriteLine("[DIAG] WebView je nyní plně připraveno. Spouštím timery.");

                // A position update every 100 ms; Timers.Timer can overlap ticks if a GpsLoop runs
                // longer than that. A tick that fails (OMSI gone, a variable the bus lacks) is
                // dropped; left to the timer thread it would end the whole launcher.
                gpsTimer = new System.Timers.Timer(100);
                gpsTimer.Elapsed += async (s, e) =>
                {
                    try { await GpsLoop(); }
                    catch (Exception ex) { Debug.WriteLine($"[DIAG] GpsLoop: {ex.Message}"); }
                };
                gpsTimer.Start();

                // First call after 1000 ms, then every 40 ms on the thread pool, independently of
                // the GPS timer.
                updateTimer = new System.Threading.Timer(UpdateTextureFromForm, null, 1000, 40);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Došlo k chybě během inicializace po načtení mapy:\n{ex.Message}", "Kritická chyba", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Runs on a timer thread. Reads from the vehicle are optional except the two route
        /// variables; a failure reading those propagates to the Elapsed handler, which logs it.
        /// </summary>
        private async Task GpsLoop()
        {
            if (vehicle == null) return;

            // 1) Lat/Lon
            var (lat, lon) = await Task.Run(() => OmsiToGeo.OmsiGeoConverter.ToWgs84(
                vehicle.MyKachelPnt.x,
                vehicle.MyKachelPnt.y,
                (decimal)vehicle.Position.x,
                (decimal)vehicle.Position.z)
            );

            // 2) Rotation
            double rotationDeg = 0.0;
            // A failed read leaves 0, so the icon then points unrotated.
            try { rotationDeg = vehicle.GetVariable("rotace") * -1; } catch { }

            // 3) str/vys
            int str = 0, vys = 0;
            // A value of 0 for both makes the page fall back to edge panning.
            try { str = Convert.ToInt32(vehicle.GetVariable("stran")); } catch { }
            try { vys = Convert.ToInt32(vehicle.GetVariable("vyska")); } catch { }

            // 4) Zjisti klíč trasy
            string routeKey = $"{vehicle.GetVariable("mpc_linka")}{vehicle.GetVariable("mpc_trasa")}";
            // lastRouteKey starts as null, so the first tick always loads a route. For example,
            // mpc_linka 22 and mpc_trasa 1 give the key "221" and the file 221.json.
            bool routeChanged = routeKey != lastRouteKey;

            // 5) Pokud se změnila trasa, načti ji
            CombinedRouteData combined = null;
            if (routeChanged)
            {
                // LoadOrGetRoute never returns null, so a changed key always sends
                // setCombinedRoute. For a missing file the auto list is empty, and the old lines
                // are cleared with nothing drawn in their place.
                combined = LoadOrGetRoute(routeKey);
                lastRouteKey = routeKey;
            }
            // --- zoom ---
            double zoomLevel = 17;
            try
            {
                // Defaults to 17, the same zoom the page starts with.
                zoomLevel = Convert.ToDouble(vehicle.GetVariable("zoom"));
            }
            catch
            {
                // na chyby prostě necháme default
            }

            // 6) Sestav a pošli script
            string script;
            // Null here means the route key did not change on this tick.
            if (combined == null)
            {
                // když se nezměnila trasa, jen updateBusPosition
                script = $"updateBusPosition({lat.ToString(System.Globalization.CultureInfo.InvariantCulture)}, " +
                         $"{lon.ToString(System.Globalization.CultureInfo.InvariantCulture)}, " +
                         $"{rotationDeg.ToString(System.Globalization.CultureInfo.InvariantCulture)}, " +
                         $"{str}, {vys}, {zoomLevel.ToString(System.Globalization.CultureInfo.InvariantCulture)});";
            }
            else
            {
                // 7) když se změnila trasa, přidáme i setCombinedRoute(serialized JSON trasy)
                var jsonRoute = System.Text.Json.JsonSerializer.Serialize(combined);
                // The JSON is embedded as an object literal. System.Text.Json keeps the property
                // names auto and manual unchanged, matching data.auto and data.manual in the page,
                // and each point is a [lat, lon] array.
                script = $@"(function(){{
    updateBusPosition({lat.ToString(System.Globalization.CultureInfo.InvariantCulture)}, {lon.ToString(System.Globalization.CultureInfo.InvariantCulture)}, {rotationDeg.ToString(System.Globalization.CultureInfo.InvariantCulture)}, {str}, {vys}, {zoomLevel.ToString(System.Globalization.CultureInfo.InvariantCulture)});
    setCombinedRoute({jsonRoute});
}})();";
            }

            // CoreWebView2 must be used on its UI thread, so the script is marshalled there. Its
            // result is not awaited.
            if (webView != null && !webView.IsDisposed)
            {
                webView.BeginInvoke(new Action(() =>
                {
                    webView.CoreWebView2?.ExecuteScriptAsync(script);
                }));
            }
        }

        // ---- pomocné metody pro načtení a cache ----

        // 1) Zavolá LoadRouteFromFile jen pokud není routeKey v cache, jinak použije uloženou.
        private CombinedRouteData LoadOrGetRoute(string routeKey)
        {
            // 1) Pokud cache obsahuje klíč, vrátíme hned
            if (routeCache.TryGetValue(routeKey, out var cached))
                return cached;

            // 2) Jinak načteme cestu (list jen ze souboru – počáteční *jen* automatická trasa)
            var routePoints = LoadRouteFromFile(routeKey);

            // 3) Vytvoříme combined tak, že manual = prázdný list
            var combined = new CombinedRouteData
            {
                auto = routePoints ?? new List<double[]>(),
                manual = new List<List<double[]>>()
            };

            // A missing or unreadable route is cached as an empty list, so that key is never read
            // from disk again while the form lives.
            routeCache[routeKey] = combined;
            return combined;
        }

        // 2) Načte JSON a z něj vyčte JEN auto-trasu (list bodů), bez průsečíků.
        private List<double[]> LoadRouteFromFile(string routeKey)
        {
            try
            {
                var filePath = Path.Combine(routesDirectory, routeKey + ".json");
                if (!File.Exists(filePath))
                    return null;

                using var stream = File.OpenRead(filePath);
                using var doc = JsonDocument.Parse(stream);
                // Expects GeoJSON features, each with properties.shape_pt_sequence and a
                // coordinates pair. A missing property or a bad type throws, and the catch then
                // returns null.
                if (!doc.RootElement.TryGetProperty("features", out var featuresEl))
                    return null;

                // Sorts the points ascending by sequence number. The sort is lazy and runs during
                // the foreach below, still inside the try.
                var ordered = featuresEl.EnumerateArray()
                   .OrderBy(f =>
                   {
                       var props = f.GetProperty("properties");
                       var seqElem = props.GetProperty("shape_pt_sequence");
                       return seqElem.GetInt32();
                   });

                var points = new List<double[]>();
                foreach (var f in ordered)
                {
                    var coords = f.GetProperty("geometry").GetProperty("coordinates");
                    // GeoJSON stores longitude first. The pair is swapped to [lat, lon] because
                    // the page reads p[0] as latitude.
                    double lon = coords[0].GetDouble();
                    double lat = coords[1].GetDouble();
                    points.Add(new[] { lat, lon });
                }
                return points;
            }
            catch
            {
                return null;
            }
        }
        // ---- konec pomocných metod ----

        private void UpdateTextureFromForm(object state)
        {

            // Runs on a thread-pool thread. The form's size becomes the size of the final frame.
            var targetWidth = this.Width;
            var targetHeight = this.Height;
            if (targetWidth <= 0 || targetHeight <= 0) return;

            // --- 1) Upravíme downscaleFactor dle FOV ---
            if (sichtwinkelProp != null && cameraObj != null)
            {
                try
                {
                    // Maps a field of view of 30–68 onto a factor of 1.0–0.25. For example, 30
                    // gives t 0 and factor 1; 49 gives t 0.5 and 1 − 0.375 = 0.625; 68 gives 0.25.
                    // Values outside that range are clamped.
                    double fov = Convert.ToDouble(sichtwinkelProp.GetValue(cameraObj));
                    // normalizace
                    double t = (fov - 30.0) / (68.0 - 30.0);
                    // čím větší FOV, tím menší faktor (1 - t)
                    double factor = Math.Clamp(1.0 - t * 0.75, 0.25, 1.0);
                    downscaleFactor = factor;
                    // poznámka: scale se nemění přímo v okně WebView2 (není WinForms), ale v obrazu
                }
                catch { }
            }

            // --- 2) Capture original ---
            Bitmap original = Win32ScreenCapture.CaptureWindow(windowHandle);
            try
            {
                // The finally block still disposes on this early return.
                if (original == null) return;

                // --- 3) Downscale (pokud je scale < 1) ---
                Bitmap finalImage;
                // Values within 0.001 of 1 skip both redraws and upload the capture as it is.
                if (downscaleFactor >= 0.999)
                {
                    finalImage = original;
                }
                else
                {
                    // For example, 772×600 at 0.625 becomes 482×375 after truncation. Stretching
                    // that back with nearest neighbour gives blocky pixels at full size.
                    int innerWidth = Math.Max(1, (int)(targetWidth * downscaleFactor));
                    int innerHeight = Math.Max(1, (int)(targetHeight * downscaleFactor));

                    // a) vytvoříme mezilehlý bitmap přesně na zmenšenou velikost
                    using var scaled = new Bitmap(innerWidth, innerHeight);
                    using (var g = Graphics.FromImage(scaled))
                    {
                        g.InterpolationMode =
                            System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                        // Nearest neighbour on both the shrink and the stretch keeps the blocks
                        // sharp instead of blurring them.
                        g.DrawImage(original, 0, 0, innerWidth, innerHeight);
                    }

                    // b) nový plný bitmap, do kterého roztáhneme zmenšený obraz
                    finalImage = new Bitmap(targetWidth, targetHeight);
                    using var g2 = Graphics.FromImage(finalImage);
                    g2.InterpolationMode =
                        System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                    g2.DrawImage(
                        scaled,
                        0, 0, targetWidth, targetHeight    // roztáhneme mezilehlý obraz zpět na 100 % plochu
                    );
                }

                // --- 4) Nakonec uploadneme ---
                UploadBitmap(finalImage);

                // a) úklid
                if (finalImage != original)
                    finalImage.Dispose();
            }
            finally
            {
                // Disposes the capture on every path. finalImage is disposed separately only when
                // it is a new bitmap.
                original?.Dispose();
            }
        }

        /// <summary>
        /// All pixels of bmp are copied into buffer before the first await, so the caller may
        /// dispose bmp as soon as this returns. The LCD part then finishes asynchronously, and
        /// ticks can overlap while it runs.
        /// </summary>
        private async void UploadBitmap(Bitmap bmp)
        {
            int w = bmp.Width, h = bmp.Height;
            // Four bytes per pixel. For example, 772×600 needs 1,852,800 bytes.
            int size = w * h * 4;

            // Texture init
            if (!textureManager.IsReady) textureManager.CreateTexture(w, h, ST_INDEX);
            // Both textures are created once, sized from the first frame uploaded.
            if (!textureManager1.IsReady) textureManager1.CreateTexture(w, h, ST_INDEX1);

            // Připrav buffery
            if (buffer == null || buffer.Length != size) buffer = new byte[size];
            // A Format32bppArgb row is exactly w*4 bytes, so one Marshal.Copy of size bytes takes
            // the whole image.
            var data = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            Marshal.Copy(data.Scan0, buffer, 0, size);
            bmp.UnlockBits(data);

            if (buffer1 == null || buffer1.Length != size) buffer1 = new byte[size];

            // Získání snapshotu LCD na vlákně formuláře
            Bitmap lcdBmp = null;
            try
            {
                // Invoke returns as soon as the async lambda reaches its first await, so the
                // result comes back through the TaskCompletionSource. An exception set on it
                // surfaces at the await below and is only logged.
                lcdBmp = await Task.Run(async () =>
                {
                    var tcs = new TaskCompletionSource<Bitmap>();
                    Bitmap tempLcdBmp = null;
                    _lcdForm.Invoke(new MethodInvoker(async () =>
                    {
                        try
                        {
                            tempLcdBmp = await _lcdForm.CaptureLcdSnapshot();
                            tcs.SetResult(tempLcdBmp);
                        }
                        catch (Exception ex)
                        {
                            tcs.SetException(ex);
                        }
                    }));
                    return await tcs.Task;
                });
            }
            catch (Exception ex)
            {
                Debug.WriteLine("LCD snapshot selhal: " + ex.Message);
            }

            // Pokud máme LCD bitmapu, zkopíruj ji do druhého bufferu
            if (lcdBmp != null)
            {
                using (lcdBmp)
                {
                    // The LCD image is resized to the map frame's size so both buffers hold the
                    // same number of bytes.
                    var scaled = (lcdBmp.Width != w || lcdBmp.Height != h)
                        ? new Bitmap(lcdBmp, new Size(w, h))
                        : lcdBmp;
                    var dataM = scaled.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                    Marshal.Copy(dataM.Scan0, buffer1, 0, size);
                    scaled.UnlockBits(dataM);
                    // Only the resized copy is disposed here; the using block disposes lcdBmp
                    // itself.
                    if (!ReferenceEquals(scaled, lcdBmp)) scaled.Dispose();
                }
            }
            else
            {
                // buffer1 then keeps the last successful snapshot, or zeros if it was just
                // reallocated, and is uploaded anyway.
                Debug.WriteLine("LCD snapshot selhal");
            }

            // Upload do textur
            textureManager.UpdateTexture(buffer);
            textureManager1.UpdateTexture(buffer1);
        }
        /// <summary>
        /// Continuations run asynchronously, so code awaiting ShutdownCompletion does not run
        /// inline inside OnFormClosed's finally block.
        /// </summary>
        private readonly TaskCompletionSource<bool> shutdown = new(TaskCreationOptions.RunContinuationsAsynchronously);

        /// <summary>
        /// Completes once the closed form has stopped its timers and the bus has its own textures
        /// back.
        /// </summary>
        public Task ShutdownCompletion => shutdown.Task;

        /// <summary>
        /// The timers stop before the textures are released. This form owns the LCD form passed to
        /// its constructor and disposes it here. The finally block completes ShutdownCompletion
        /// even if a step throws.
        /// </summary>
        protected override async void OnFormClosed(FormClosedEventArgs e)
        {
            base.OnFormClosed(e);
            try
            {
                gpsTimer?.Stop();
                gpsTimer?.Dispose();
                updateTimer?.Dispose();
                await textureManager.ReleaseAsync();
                await textureManager1.ReleaseAsync();
                _lcdForm.Dispose();
                omsi.Dispose();
            }
            finally
            {
                shutdown.TrySetResult(true);
            }
        }

        /// <summary>
        /// Empty; the constructor builds all of the form's controls.
        /// </summary>
        private void InitializeComponent()
        {
            // Tato metoda zůstane prázdná, protože její obsah je již vybudován v konstruktoru.
        }
    } 
        public static class Win32ScreenCapture
        {
            [DllImport("user32.dll")] static extern bool PrintWindow(IntPtr hwnd, IntPtr hdcBlt, uint nFlags);
            [DllImport("user32.dll")] static extern bool GetWindowRect(IntPtr hWnd, out RECT rect);
            public struct RECT { public int Left, Top, Right, Bottom; }
            const uint PW_RENDERFULLCONTENT = 0x00000002;
            /// <summary>
            /// The bitmap's size comes from the window rectangle. PW_RENDERFULLCONTENT asks the
            /// window to render composited content, such as the WebView2 surface, even though the
            /// form sits off-screen. If PrintWindow fails, the frame is filled dark gray rather
            /// than returning null.
            /// </summary>
            public static Bitmap CaptureWindow(IntPtr hwnd)
            {
                GetWindowRect(hwnd, out RECT rect);
                int width = rect.Right - rect.Left;
                int height = rect.Bottom - rect.Top;
                var bmp = new Bitmap(width, height, PixelFormat.Format32bppArgb);
                using var g = Graphics.FromImage(bmp);
                IntPtr hdc = g.GetHdc();
                bool ok = PrintWindow(hwnd, hdc, PW_RENDERFULLCONTENT);
                // The HDC must be released before Clear, because GDI+ cannot draw through the
                // Graphics while its HDC is held.
                g.ReleaseHdc(hdc);
                if (!ok) g.Clear(Color.DarkGray);
                return bmp;
            }
        }
}
