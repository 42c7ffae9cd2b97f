/*
 * Publishes Discord Rich Presence status through the DiscordRPC library. The status shows the line
 * and run, the stop and the delay, with an image chosen from the vehicle number. The constructor
 * connects right away, UpdatePresence builds and sends a new presence object on each call, and
 * Dispose releases the client. RemoveDiacritics is a standalone static helper that strips accents
 * from text.
 */
using DiscordRPC;
using DiscordRPC.Logging;
using System.Text;

namespace RalmeTo
{
    public class DiscordRichPresenceHandler
    {
        private DiscordRpcClient client;

        // Metoda pro odstranění diakritiky z textu
        public static string RemoveDiacritics(string text)
        {
            // Null and empty input are returned unchanged.
            if (string.IsNullOrEmpty(text))
                return text;

            // Normalizace textu pro rozdělení na základní znaky a diakritiku
            string normalizedText = text.Normalize(NormalizationForm.FormD);
            StringBuilder result = new StringBuilder();

            // FormD splits, for example, "č" into "c" plus a combining mark. Dropping the
            // NonSpacingMark characters and recomposing turns "Žižkov" into "Zizkov".
            foreach (char c in normalizedText)
            {
                // Odstranění znaků diakritiky
                if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark)
                {
                    result.Append(c);
                }
            }

            return result.ToString().Normalize(NormalizationForm.FormC);
        }

        // Konstruktor pro inicializaci Discord Rich Presence
        public DiscordRichPresenceHandler()
        {
            // Inicializace klienta pro Discord
            client = new DiscordRpcClient("DISCORD_APPLICATION_ID");

            // Nastavení logger pro ladění
            client.Logger = new ConsoleLogger() { Level = DiscordRPC.Logging.LogLevel.Warning };

            // Subscribe to events
            client.OnReady += (sender, e) =>
            {
            };

            // The ready and error handlers are empty, so those events are ignored; the console
            // logger shows only warnings and worse.
            client.OnError += (sender, e) =>
            {
            };

            // Starts the connection as soon as the object is constructed, before any presence is
            // set.
            client.Initialize();
        }

        // Aktualizace Rich Presence s informacemi
        public void UpdatePresence(string linka, string poradi, string zastavka, string zpozdeni,string evc)
        {
            // Vytvoření presence objektu
            var presence = new RichPresence()
            {
                Details = "Linka " + linka + "/" + poradi,
                State = $"Poloha {zastavka} ({zpozdeni})",
                Assets = new Assets()
                {
                    LargeImageKey = "default_icon", // Výchozí obrázek
                    LargeImageText = evc,
                    SmallImageText = "RalmeTo",
                }
            };

            // Nastavení tlačítka pro odkazy
            presence.Buttons = new DiscordRPC.Button[]
            {
            new DiscordRPC.Button()
            {
                Label = "Download mapy",
                Url = "https://maps.example/download"
            },
            new DiscordRPC.Button()
            {
                Label = "Discord Server",
                Url = "https://community.example/invite"
            }
            };


            // Převod EVC na číslo vozidla
            if (int.TryParse(evc, out int evcNumber))
            {
                // Kontrola rozsahu čísel autobusů
                if (evcNumber > 5500 && evcNumber < 5650)
                {
                    presence.Assets.LargeImageKey = "bus_icon"; // Autobus
                }
            }

            // For evc "2320": it lies inside 2301–2320, so the key becomes "solarisold", and the
            // next check fails because it needs more than 2320.
            if (int.TryParse(evc, out int tram))
            {
                if (tram > 2300 && tram < 2321)
                {
                    presence.Assets.LargeImageKey = "solarisold"; // Tramvaj
                }
            }

            if (int.TryParse(evc, out int tram2))
            {
                if (tram2 > 2320 && tram2 < 2350)
                {
                    presence.Assets.LargeImageKey = "solaris"; // Tramvaj
                }
            }

            // Sends the finished presence, replacing whatever was shown before.
            client.SetPresence(presence);
        }

        // Uvolnění klienta při ukončení
        public void Dispose()
        {
            // Releases the RPC client; the handler can't send updates afterwards.
            client.Dispose();
        }
    }
}
