/*
 * Gathers UI-thread helpers and a class that links the player's vehicle, read through OmsiHook, to
 * a websocket connection. MessagesFromOmsiSender is built around a WebsocketHandler and an
 * OmsiHookHandler. Its startJob starts a five-second WinForms timer that reads vehicle variables
 * and sends them, then awaits the socket. Incoming socket messages either draw text through
 * MainMenuForm or forward map positions to a local HTTP endpoint, one GET per entry. DisposeAsync
 * stops the timer and unsubscribes before stopping the socket.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Security.Cryptography;
using Newtonsoft.Json;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Diagnostics;
using RalmeTo;

namespace Ralmeto
{
    public static class Helpers
    {
        /// <summary>
        /// PreserveSig = false makes a failing HRESULT surface as an exception and turns the native
        /// out parameter into the string return value.
        /// </summary>
        [DllImport("shell32", EntryPoint = "SHGetKnownFolderPath", ExactSpelling = true, CharSet = CharSet.Unicode, PreserveSig = false)]
        private static extern string SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid rfid, uint dwFlags, nint hToken = 0);

        public static string BytesToString(long byteCount)
        {
            string[] suffixes = { "B", "KB", "MB", "GB", "TB", "PB", "EB" };
            // Zero is handled first because the logarithm of 0 is negative infinity and would not
            // give a usable suffix index.
            if (byteCount == 0)
                return "0" + suffixes[0];
            long bytes = Math.Abs(byteCount);
            // The suffix index is the floor of log base 1024 of the absolute size. Example: 1536
            // gives log 1.06, so place 1 and 1536 / 1024 = 1.5, printed as 1.5KB. For -2048, place
            // is 1, num is 2, and the sign makes it -2KB. A value of 1023 stays at place 0 and
            // prints 1023B.
            int place = Convert.ToInt32(Math.Floor(Math.Log(bytes, 1024)));
            double num = Math.Round(bytes / Math.Pow(1024, place), 1);
            // ToString uses the current culture, so the decimal separator follows the machine's
            // settings.
            return (Math.Sign(byteCount) * num).ToString() + suffixes[place];
        }

        /// <summary>
        /// Off the UI thread, the action is queued with BeginInvoke, and the returned task
        /// completes, or faults with the action's exception, once it has run on the control's
        /// thread. On the UI thread it runs inline, so an exception is thrown straight to the
        /// caller instead of being stored in the task.
        /// </summary>
        public static Task InvokeAsync(this Control control, Action action)
        {
            if (control.InvokeRequired)
            {
                var tcs = new TaskCompletionSource<object>();
                control.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        action();
                        tcs.SetResult(null);
                    }
                    catch (Exception e)
                    {
                        tcs.SetException(e);
                    }
                }));
                return tcs.Task;
            }
            else
            {
                action();
                return Task.CompletedTask;
            }
        }

        public static string getDownloads()
        {
            // Flags 0 and a zero token request the folder's default path for the current user.
            return SHGetKnownFolderPath(new Guid("374DE290-123F-4565-9164-39C4925E467B"), 0, 0);
        }
    }

    /// <summary>
    /// Owns the send timer and a subscription to the handler's MessageReceived event; DisposeAsync
    /// undoes both, so an instance must be disposed to stop ticks and incoming callbacks.
    /// </summary>
    internal class MessagesFromOmsiSender : IAsyncDisposable
    {
        private WebsocketHandler Wsh;
        OmsiHookHandler OmsiHandler;
        /// <summary>
        /// A WinForms timer raises Tick through the message loop of the thread that created it, so
        /// getData and each send start on that thread.
        /// </summary>
        System.Windows.Forms.Timer sendUpdate = new System.Windows.Forms.Timer();
        /// <summary>
        /// Supplies the random number passed to DrawTextOnImage with each dispecink_message;
        /// Next(1, 200) yields a value from 1 to 199.
        /// </summary>
        Random rnd = new Random();
        bool errorBoxOpen = false;
        public MessagesFromOmsiSender(WebsocketHandler wsh, OmsiHookHandler omsiHandler) {
            Wsh = wsh;
            Wsh.MessageReceived += messageReceiver;
            OmsiHandler = omsiHandler;

            sendUpdate.Interval = 5000;
            sendUpdate.Tick += SendUpdate_Tick;
        }
        /// <summary>
        /// Reads five variables from the player's vehicle instance into a string map. With no
        /// vehicle, or if any read throws, the result is an empty dictionary, which the tick still
        /// sends.
        /// </summary>
        private Dictionary<string, string> getData() {
            try
            {
                OmsiHook.OmsiRoadVehicleInst vehicleInst = OmsiHandler.GetPlayerVehicleInstance();
                if (vehicleInst != null)
                {
                    var zastavka = vehicleInst.GetStringVariable("JKZ_DS");
                    var ev_cislo = vehicleInst.GetStringVariable("number");
                    var linka = vehicleInst.GetVariable("kmenovalinka").ToString();
                    var poradi = vehicleInst.GetVariable("mpc_poradi").ToString();
                    var odchylka = vehicleInst.GetStringVariable("JKZ_Odchylka");
                    return new Dictionary<string, string>
                    {
                        { "zastavka", zastavka },
                        { "evidencni_cislo", ev_cislo },
                        { "linka", linka },
                        { "poradi", poradi },
                        { "odchylka", odchylka }
                    };
                }
                else
                {
                    return new Dictionary<string, string>();
                }
            }
            catch (Exception E)
            {
                // A MessageBox here pumps messages, so the timer keeps ticking while it is open;
                // only one box is shown at a time.
                if (!errorBoxOpen)
                {
                    errorBoxOpen = true;
                    try
                    {
                        System.Windows.Forms.MessageBox.Show("Chyba při odesílání zastávky: " + E.Message);
                    }
                    finally
                    {
                        errorBoxOpen = false;
                    }
                }
                return new Dictionary<string, string>();
            }
        }

        /// <summary>
        /// Runs every 5000 ms once startJob has started the timer; each tick sends one stateSend
        /// message whose omsiData is whatever getData returned, even when it is empty.
        /// </summary>
        private async void SendUpdate_Tick(object sender, EventArgs e)
        {
            var data = getData();
            await Wsh.SendMessage(new Dictionary<object, object> {
                { "omsiData", data },
                { "type", "stateSend" }
            });
        }
        /// <summary>
        /// The timer is started before the socket task is awaited, and awaiting frees the thread,
        /// so ticks can already fire while startWs is in progress.
        /// </summary>
        public async Task startJob() {
            Debug.WriteLine("started");
            sendUpdate.Start();
            await Wsh.startWs();
        }

        public async ValueTask DisposeAsync()
        {
            // The timer is stopped and this handler detached before stopWs is awaited, so no
            // further tick or event through this subscription reaches the object while the socket
            // closes.
            sendUpdate.Stop();
            sendUpdate.Dispose();
            Wsh.MessageReceived -= messageReceiver;
            await Wsh.stopWs();
        }

        private async void messageReceiver(string message) {
            // The message is parsed as JSON into a map of dynamic values; messages without a type,
            // or whose type matches neither case, are ignored.
            var response = JsonConvert.DeserializeObject<Dictionary<string, dynamic>>(message);
            if (response != null) {
                if (response.ContainsKey("type"))
                {
                    if (response["type"] == "dispecink_message")
                    {
                        MainMenuForm.DrawTextOnImage(response["message"], rnd.Next(1, 200), OmsiHandler);
                    }
                    else if (response["type"] == "mapaPid_data")
                    {
                        // The data value is converted to a typed list, and each entry becomes its
                        // own GET to the local setpos endpoint, awaited one after another.
                        List<Ralmeto.MapaPid.MapaPidDataType> users = response["data"].ToObject<List<Ralmeto.MapaPid.MapaPidDataType>>();
                        foreach (var user in users)
                        {
                            using (HttpClient client = new HttpClient())
                            {
                                // Numbers are formatted with the invariant culture so decimals
                                // always use a point, booleans become 1 or 0, and null strings
                                // become empty, so every key is present in the query.
                                var parameters = new Dictionary<string, string>
                                {
                                    ["user"] = user.userHelper__user__username,
                                    ["lat"] = user.lat.ToString(System.Globalization.CultureInfo.InvariantCulture),
                                    ["lon"] = user.lon.ToString(System.Globalization.CultureInfo.InvariantCulture),
                                    ["bear"] = user.rotace1.ToString(System.Globalization.CultureInfo.InvariantCulture),
                                    ["link"] = user.linkospoj ?? string.Empty,
                                    ["stops"] = user.seznam ?? string.Empty,
                                    ["posledni"] = user.posledni?.ToString() ?? string.Empty,
                                    ["pristi"] = user.pristi ?? string.Empty,
                                    ["typ"] = user.typ ?? string.Empty,
                                    ["dopravce"] = user.dopravce ?? string.Empty,
                                    ["vuzobeh"] = user.vuzobeh ?? string.Empty,
                                    ["nizkopodlazni"] = user.nizkopodlazni ? "1" : "0",
                                    ["kartou"] = user.kartou ? "1" : "0",
                                    ["klimatizovano"] = user.klimatizovano ? "1" : "0",
                                    ["eco"] = user.eco ? "1" : "0",
                                    ["usb"] = user.usb ? "1" : "0",
                                    ["delay"] = user.mapapiddelay.ToString(System.Globalization.CultureInfo.InvariantCulture),
                                    ["casy"] = user.casy ?? string.Empty
                                };

                                // Keys and values are URL-encoded, joined with &, and set as the
                                // query of the setpos URI.
                                var qs = string.Join("&", parameters.Select(kvp => $"{System.Net.WebUtility.UrlEncode(kvp.Key)}={System.Net.WebUtility.UrlEncode(kvp.Value)}"));
                                var uri = new UriBuilder("http://localhost:8080/setpos")
                                {
                                    Query = qs
                                }.Uri;
                                try
                                {
                                    // The response body is not read, and any failure is swallowed,
                                    // so one failed request does not stop the remaining entries.
                                    HttpResponseMessage response_map = await client.GetAsync(uri);
                                }
                                catch (Exception) { }

                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Wraps the given values under data in a mapaPidUpdate message; lat, lon and rotace keep
        /// their numeric types for serialization, while the rest pass through as the caller's
        /// strings.
        /// </summary>
        public async Task SendMapaPidData(double lat, double lon, float rotace, string linkospoj, string seznam, string posledni, string pristi, string typ, string dopravce, string vuzobeh, string nizkopodlazni, string kartou, string klimatizovano, string eco, string usb, string delay, string casy)
        {
            var data = new Dictionary<string, object>
            {
                { "lat", lat },
                { "lon", lon },
                { "rotace", rotace },
                { "linkospoj", linkospoj },
                { "seznam", seznam },
                { "posledni", posledni },
                { "pristi", pristi },
                { "typ", typ },
                { "dopravce", dopravce },
                { "vuzobeh", vuzobeh },
                { "nizkopodlazni", nizkopodlazni },
                { "kartou", kartou },
                { "klimatizovano", klimatizovano },
                { "eco", eco },
                { "usb", usb },
                { "delay", delay },
                { "casy", casy }
            };

            await Wsh.SendMessage(new Dictionary<object, object>
            {
                { "data", data },
                { "type", "mapaPidUpdate" }
            });
        }
    }

}
