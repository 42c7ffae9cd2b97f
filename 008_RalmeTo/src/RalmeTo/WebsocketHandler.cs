/*
 * Keeps one ClientWebSocket session. It connects, sends the session token as the first message,
 * and raises MessageReceived for each complete incoming message until the socket leaves the Open
 * state. Outgoing messages that carry a "type" key are rate-limited per type using fixed
 * one-minute windows. Each window has a counter held in the rates dictionary, built from rateDefs
 * in the constructor. The startWs method only returns after the receive loop ends, and it then
 * disposes the socket.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Net.WebSockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Newtonsoft.Json;

namespace Ralmeto
{
    internal class WebsocketHandler
    {
        private Uri serverUri;
        private ClientWebSocket ws;
        public event Action<string> MessageReceived; // Událost pro příchozí zprávy


        //messages

        class TypeSendRateLimits
        {
            public string type = "";
            public int ratePerMinute = 0;
        }
        class TypeSendRateData
        {
            public TypeSendRateLimits rateLimits;
            /// <summary>
            /// Counts messages accepted since referenceTime; the count is reset by sanitizeTime.
            /// </summary>
            public int actual_rate = 0;
            public DateTime referenceTime;

            public TypeSendRateData(TypeSendRateLimits RateLimits)
            {
                this.rateLimits = RateLimits;
                actual_rate = 0;
                referenceTime = DateTime.Now;
            }
        }

        /// <summary>
        /// Limits are per minute: stateSend allows 20 and mapaPidUpdate allows 1. Any "type" value
        /// sent must be a key here, because canSendMessage indexes both dictionaries directly.
        /// </summary>
        Dictionary<string, TypeSendRateLimits> rateDefs = new Dictionary<string, TypeSendRateLimits>(){
            { "stateSend", new () { type = "stateSend", ratePerMinute = 20 } },
            {"mapaPidUpdate",new () { type = "mapaPidUpdate", ratePerMinute = 1 } }
        };

        Dictionary<string, TypeSendRateData> rates = new Dictionary<string, TypeSendRateData>();





        public WebsocketHandler(string uri)
        {
            serverUri = new Uri(uri);
            foreach (var kvp in rateDefs)
            {
                // Each type gets its own window starting at construction time.
                rates.Add(kvp.Key, new TypeSendRateData(kvp.Value));
            }

        }
        public async Task startWs()
        {
            // The using block disposes the socket when startWs returns, after the receive loop has
            // ended.
            using (ws = new ClientWebSocket())
            {
                Debug.WriteLine(serverUri.ToString() + "uri");
                if (serverUri.ToString().StartsWith("wss://localhost"))
                {
                    Debug.WriteLine("IGNORING ALL WSS CERTS!!!");
                    // net48's ClientWebSocket has no callback of its own; the process-wide one lets
                    // through only requests to loopback hosts.
                    ServicePointManager.ServerCertificateValidationCallback = (sender, cert, chain, errors) =>
                        errors == SslPolicyErrors.None || (sender is WebRequest request && request.RequestUri.IsLoopback);
                }
                // Připojení k serveru
                await ws.ConnectAsync(serverUri, CancellationToken.None);
                Console.WriteLine("Připojeno k serveru!");

                // Spuštění asynchronního přijímání zpráv
                Task receiveTask = ReceiveMessages();

                // Odeslání zprávy na server
                await SendMessage(new Dictionary<dynamic, dynamic> { { "token", UserSession.Token } });

                // Čekání, dokud se vše nedokončí
                await Task.WhenAll(receiveTask);
            }
        }

        /// <summary>
        /// Sends a close frame only while the socket is Open. The receive loop then stops once the
        /// state is no longer Open.
        /// </summary>
        public async Task stopWs()
        {
            if (ws != null && ws.State == WebSocketState.Open)
            {
                await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "Closing", CancellationToken.None);
            }
        }

        private async Task ReceiveMessages()
        {
            // Messages longer than the buffer are assembled over several receives. For example,
            // 10,000 bytes arrive as 4096 + 4096 + 1808.
            var buffer = new byte[4096];


            // Zpracování zpráv od serveru
            while (ws.State == WebSocketState.Open)
            {
                // A fresh list for each message keeps fragments from different messages apart.
                List<byte> messageBuffer = new List<byte>();

                try
                {
                    WebSocketReceiveResult result;
                    do
                    {
                        result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);

                        // A Close frame completes the handshake and ends the loop without raising
                        // MessageReceived.
                        if (result.MessageType == WebSocketMessageType.Close)
                        {
                            Console.WriteLine("Server uzavřel spojení.");
                            await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "Closing", CancellationToken.None);
                            Debug.WriteLine("disconnected" + ws.State.ToString());
                            return;
                        }

                        // Přidání přijatých dat do bufferu
                        messageBuffer.AddRange(buffer.Take(result.Count));

                    } while (!result.EndOfMessage); // Pokud není konec zprávy, pokračuj ve čtení
                }
                catch (Exception ex)
                {
                    // Any receive error ends the loop silently, which also lets startWs complete.
                    break;
                }

                // Decoding happens after the whole message is assembled, so a multibyte UTF-8
                // character split across chunks still decodes correctly.
                string message = Encoding.UTF8.GetString(messageBuffer.ToArray());
                Debug.WriteLine("Přijato: " + message);
                // Handlers run on the receive loop, so the next message is not read until they
                // return.
                MessageReceived?.Invoke(message);
            }
            Debug.WriteLine("disconnected" + ws.State.ToString());
        }





        /// <summary>
        /// This is a fixed window, not a sliding one. Example with stateSend: 20 sends between 0:00
        /// and 0:10 block a send at 0:30. A send at 1:00 resets the window and is allowed.
        /// </summary>
        void sanitizeTime(TypeSendRateData rate)
        {
            var now = DateTime.Now;
            var diff = now - rate.referenceTime;
            double minutesPassed = diff.TotalMinutes;

            if (minutesPassed >= 1)
            {
                // Reference time is at least one minute behind, reset the clock.
                rate.referenceTime = now;
                rate.actual_rate = 0;
            }
        }


        /// <summary>
        /// Rejected attempts do not increase the count.
        /// </summary>
        private bool canSendMessage(string type)
        {
            var rate = rates[type];
            var RateLimits = rateDefs[type];
            sanitizeTime(rate);
            if (rate.actual_rate >= RateLimits.ratePerMinute)
            {
                return false;
            }
            else
            {
                // The count increases before the socket state is checked in SendMessage. A message
                // refused because the socket is not Open still uses up its slot.
                rate.actual_rate++;
                return true;
            }
        }

        public async Task<bool> SendMessage(Dictionary<dynamic, dynamic> message)
        {
            if (message.ContainsKey("type"))
            {
                // Messages without "type", such as the initial token message, skip rate limiting
                // entirely. When present, the value must convert to string.
                string message_type = message["type"];
                if (!canSendMessage(message_type))
                {
                    Debug.WriteLine("ignoring" + message_type);
                    return false;
                }
            }

            if (ws.State == WebSocketState.Open)
            {
                string jsonString = JsonConvert.SerializeObject(message);
                // Messages containing a token key are logged as [token] instead of their JSON.
                Debug.WriteLine($"Posilam: {(message.ContainsKey("token") ? "[token]" : jsonString)}");
                var Ebytes = Encoding.UTF8.GetBytes(jsonString);
                // The whole JSON is sent as one text frame marked as the end of the message.
                await ws.SendAsync(new ArraySegment<byte>(Ebytes), WebSocketMessageType.Text, true, CancellationToken.None);
                return true;
            }
            else
            {
                return false;
            }
        }
    }
}
