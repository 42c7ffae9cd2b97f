/*
 * Sends a vehicle's position and trip details as a URL-encoded GET query to a local HTTP endpoint.
 * It also sends a logout command as raw UTF-8 text over a local TCP socket and returns the short
 * reply. The two paths share no state, and each call creates and disposes its own client. Failures
 * never reach the caller: the position send only writes a debug line, and the logout returns text
 * that starts with "ERR".
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace CircleClientLib
{
    public static class CircleSender
    {
        private const string HOST = "127.0.0.1";
        private const int PORT = 12345;

        /// <summary>
        /// Null strings become empty, so every key is always present in the query. The coordinates
        /// are formatted with the invariant culture so the separator is a dot, as in 50.1 and not
        /// 50,1 under Czech settings. rotace goes out under the key bear.
        /// </summary>
        public static async Task SendPositionAsync(
            string user,
            double lat,
            double lon, float rotace,
            string linkospoj,
            string seznam,
            string posledni,
            string pristi,
            string typ,
            string dopravce,
            string vuzobeh,
            string nizkopodlazni,
            string kartou,
            string klimatizovano,
            string eco,
            string usb,
            string delay,
            string casy
            )
        {
            using var client = new HttpClient();

            // 1) URL-encode všechny hodnoty a sestavíme query string
            var parameters = new Dictionary<string, string>
            {
                ["user"] = user,
                ["lat"] = lat.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["lon"] = lon.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["bear"] = rotace.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["link"] = linkospoj ?? string.Empty,
                ["stops"] = seznam ?? string.Empty,
                ["posledni"] = posledni ?? string.Empty,
                ["pristi"] = pristi ?? string.Empty,
                ["typ"] = typ ?? string.Empty,
                ["dopravce"] = dopravce ?? string.Empty,
                ["vuzobeh"] = vuzobeh ?? string.Empty,
                ["nizkopodlazni"] = nizkopodlazni ?? string.Empty,
                ["kartou"] = kartou ?? string.Empty,
                ["klimatizovano"] = klimatizovano ?? string.Empty,
                ["eco"] = eco ?? string.Empty,
                ["usb"] = usb ?? string.Empty,
                ["delay"] = delay ?? string.Empty,
                ["casy"] = casy ?? string.Empty,
            };

            // Sestavíme "k=v&k2=…"
            var qs = string.Join(
                "&",
                parameters.Select(kvp =>
                    WebUtility.UrlEncode(kvp.Key) + "=" +
                    WebUtility.UrlEncode(kvp.Value))
            );

            // The hand-built query string replaces the builder's query, and the builder yields the
            // final Uri.
            var builder = new UriBuilder("http://localhost:8080/setpos")
            {
                Query = qs
            };
            var uri = builder.Uri;

            try
            {
                var response = await client.GetAsync(uri);
                // A non-success status throws here, so it ends in the same catch as a failed
                // connection.
                response.EnsureSuccessStatusCode();
            }
            catch
            {
Debug.WriteLine("mapa isnt receiving data");
            }
        }

        public static Task<string> LogoutAsync(string user)
            => SendAsync($"LOGOUT {user}");

        /// <summary>
        /// Opens one connection per command and writes the bytes with no terminator. It then does a
        /// single read of at most 32 bytes, so a longer reply is cut off, and a closed connection
        /// gives an empty string.
        /// </summary>
        private static async Task<string> SendAsync(string cmd)
        {
            try
            {
                using var client = new TcpClient();
                await client.ConnectAsync(HOST, PORT);
                using var stream = client.GetStream();
                var data = Encoding.UTF8.GetBytes(cmd);
                await stream.WriteAsync(data, 0, data.Length);
                var buf = new byte[32];
                int n = await stream.ReadAsync(buf, 0, buf.Length);
                return Encoding.UTF8.GetString(buf, 0, n);
            }
            catch (Exception ex)

            {
                // Any failure, including a refused connection, comes back as a string and is not
                // thrown.
                return $"ERR {ex.Message}";
            }
        }
    }
}
