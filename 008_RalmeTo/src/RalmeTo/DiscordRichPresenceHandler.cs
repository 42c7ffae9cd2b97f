/*
 * Publishes Discord Rich Presence status through the DiscordRPC library. The status shows the line
 * and run, the stop and the delay, and a large image picked from the vehicle number. The
 * constructor creates and connects the client, UpdatePresence builds and sends a fresh presence on
 * each call, and Dispose releases the client. RemoveDiacritics is a standalone static helper that
 * strips accents from text.
 */
using DiscordRPC;
using System;
using System.Globalization;
using System.Text;

namespace RalmeTo
{
    public class DiscordRichPresenceHandler
    {
        private DiscordRpcClient client;
         
        public static string RemoveDiacritics(string text)
        {
            // Null and empty input are returned as they are.
            if (string.IsNullOrEmpty(text))
                return text;

            // Normalizujeme na Form D (rozloží písmena + znaky diakritiky)
            string normalized = text.Normalize(NormalizationForm.FormD);

            StringBuilder sb = new StringBuilder();

            // After FormD, each accented letter is a base letter followed by combining marks.
            // Skipping those marks and recomposing turns "Příkop" into "Prikop".
            foreach (char c in normalized)
            {
                // Získáme kategorii znaku
                UnicodeCategory category = CharUnicodeInfo.GetUnicodeCategory(c);

                // Pokud NENÍ kategorie NonSpacingMark (diakritika), přidáme znak
                if (category != UnicodeCategory.NonSpacingMark)
                {
                    sb.Append(c);
                }
            }

            // Vrací text bez diakritiky v normalizované podobě
            return sb.ToString().Normalize(NormalizationForm.FormC);
        }

        /// <summary>
        /// Connects immediately, so an instance is ready for UpdatePresence once construction
        /// returns.
        /// </summary>
        public DiscordRichPresenceHandler()
        {
            // Create a new Discord RPC client with your App ID from the Discord Developer Portal
            client = new DiscordRpcClient("YOUR_DISCORD_APP_ID");
            client.Logger = new DiscordRPC.Logging.ConsoleLogger { Level = DiscordRPC.Logging.LogLevel.Warning };

            // Subscribe to events
            client.OnReady += (sender, e) =>
            {
            };

            // The ready and error handlers are empty, so those events have no effect; the logger
            // writes only warnings and worse to the console.
            client.OnError += (sender, e) =>
            {
            };

            // Connect to Discord
            client.Initialize();
            
        }

        public void UpdatePresence(string linka, string poradi, string zastavka,string zpozdeni ,string evc)
        {
            
            // Every call builds a complete new presence. For linka "9" and poradi "12" the Details
            // line reads "Linka 9/12", and the stop and delay go into State.
            RichPresence presence = new RichPresence()
            {


                Details = $"Linka {linka}/{poradi}",
                State = $"Poloha {zastavka} ({ zpozdeni})",
                Assets = new DiscordRPC.Assets
                {
                    //liveries
                    LargeImageKey = "default_icon", // key uploaded in the Developer Portal
                    LargeImageText = evc,     // text when hovering over large image
                    SmallImageText = "RalmeTo" // text when hovering over small image
                },


                Buttons = new DiscordRPC.Button[]
                {
                    new DiscordRPC.Button { Label = "Download mapy", Url = "https://downloads.example/map" },
                    new DiscordRPC.Button { Label = "Discord Server", Url = "https://community.example/invite" }
                }
            };


            // Each range check below is exclusive at both ends, and the ranges don't overlap, so
            // at most one key replaces "default_icon". A non-numeric evc keeps the default.
            if (int.TryParse(evc, out int value))
{


                if (value > 5500 && value < 5650)
                {

                    presence.Assets.LargeImageKey = "bus_icon";

                }
            }

            if (int.TryParse(evc, out int value2))
            {


                // Boundary example: "2320" falls in 2301–2320 and gets "solarisold"; "2321" fails
                // here and matches the next range instead, getting "solaris".
                if (value2 > 2300 && value2 < 2321)
                {

                    presence.Assets.LargeImageKey = "solarisold";

                }
            }

            if (int.TryParse(evc, out int value3))
            {


                if (value3 > 2320 && value3 < 2350)
                {

                    presence.Assets.LargeImageKey = "solaris";

                }
            }

            if (int.TryParse(evc, out int value4))
            {


                // Only 4501 to 4507 get "cross"; "4500" keeps the default because the lower bound
                // is excluded.
                if (value4 > 4500 && value4 < 4508)
                {

                    presence.Assets.LargeImageKey = "cross";

                }
            }


            // Replaces the presence shown before this call.
            client.SetPresence(presence);
          
        }

        public void Dispose()
        {
            // Releases the RPC client; UpdatePresence can't be used after this.
            client.Dispose();
        }
    }
}
