/*
 * Polls the running OMSI game through OmsiHook and copies the player bus's line, route, remaining
 * stop count and game clock into an options.cfg file in a vehicle texture folder. Each pass reads
 * the vehicle variables and asks HofParser for the matching stop list from a .hof file. It then
 * rebuilds key=value lines and the [name], [info], [type], [tarif] and [time] sections in memory
 * through UpdateConfigValue and UpdateConfigSection. The file is saved in code page 1250 only when
 * the state, line, route or game minute differs from the previous pass. The passes are two seconds
 * apart.
 */
using System;
using System.IO;
using OmsiHook;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace BusTopUpdater;

internal class Program
{
    static async Task Main(string[] args)
    {
        // Code page 1250 is not built into .NET Core, so without this provider every
        // Encoding.GetEncoding(1250) call, including those in HofParser, would throw.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        Console.OutputEncoding = Encoding.UTF8;

        // Cesty
        string omsiFolder = LoadOmsiPathFromConfig()
            ?? throw new InvalidOperationException("Nelze načíst cestu z 'omsi_path_config.txt'");

        string optionsCfgPath = Path.Combine(omsiFolder, "options.cfg");
        string hofPath = Path.Combine(omsiFolder, "Praha_Sever_VMatrix_Urbanway.hof");

        OmsiHook.OmsiHook oh = new();
        await oh.AttachToOMSI(true);

        // These hold the previous pass's values for updateNeeded, and lastMinute starts at -1 so
        // the first pass always counts as changed.
        int lastInfoState = 0;
        int lastLinka = 0;
        string lastTrasa = "";
        int lastMinute = -1;

        // Seed for the outgoing clock: the integer after the last '=' of the first line starting
        // with "datetime" in any case. It stays 0 when the file is missing or no such line parses.
        int initialStateCheck = 0;
        if (File.Exists(optionsCfgPath))
        {
            var lines = File.ReadAllLines(optionsCfgPath, Encoding.GetEncoding(1250));
            foreach (var l in lines)
            {
                if (l.StartsWith("datetime", StringComparison.OrdinalIgnoreCase) &&
                    int.TryParse(l.Split('=').LastOrDefault(), out var val))
                {
                    initialStateCheck = val;
                    break;
                }
            }
        }

        Stopwatch timeStopwatch = Stopwatch.StartNew();

        while (true)
        {
            var omsiVehicle = oh.Globals.PlayerVehicle;
            // Until a vehicle is loaded, the loop only polls every 500 ms and writes nothing.
            if (omsiVehicle is null)
            {
                Console.WriteLine("Čekám na načtení vozu…");
                await Task.Delay(500);
                continue;
            }

            var linka = omsiVehicle.GetVariable("mpc_linka").ToString();
            var trasa = omsiVehicle.GetVariable("mpc_trasa1").ToString();
            var line_name = omsiVehicle.GetStringVariable("IBIS_lcd_line");
            var cisloLinky = omsiVehicle.GetVariable("mpc_linka");
            // One is added to the raw st_aktiv value before it is compared and written as
            // state_info, so a raw 0 is written as 1.
            float omsiStateInfo = omsiVehicle.GetVariable("st_aktiv") + 1;
            // The variable is parsed through its string form, so a text that int.TryParse rejects,
            // such as a fraction, becomes 0, and GetDetailedStops then keeps every stop.
            int remaining = int.TryParse(omsiVehicle.GetVariable("zbyva").ToString(), out int val) ? val : 0;
            int currentMinute = oh.Globals.Time.Minute;

            // This is evaluated before the last* fields are overwritten below, and a new game
            // minute on its own is enough to trigger a save.
            bool updateNeeded =
                lastInfoState != omsiStateInfo ||
                lastLinka != cisloLinky ||
                lastTrasa != trasa ||
                lastMinute != currentMinute;

            lastInfoState = (int)omsiStateInfo;
            lastLinka = (int)cisloLinky;
            lastTrasa = trasa;
            lastMinute = currentMinute;

            // Game time is estimated as the seeded datetime plus real seconds since start, so
            // datetime=3600 after 90 s gives 3690.
            int omsiTime = initialStateCheck + (int)timeStopwatch.Elapsed.TotalSeconds;
            Console.WriteLine($"OMSI time: {omsiTime}s | linka: {linka} | směr: {trasa} | zbývá: {remaining}");

            var detailed = HofParser.GetDetailedStops(hofPath, linka, trasa, remaining);

            // Zápis do options.cfg
            try
            {
                // The file is reread on every pass, so the section rewrites start from the saved
                // content and never pile up, and a missing file lands in the catch below.
                var lines = File.ReadAllLines(optionsCfgPath, Encoding.GetEncoding(1250)).ToList();

                if (line_name == "MJ") {
                    UpdateConfigValue(lines, "line_name", "MJ");
                }
                else if (line_name != "MJ")
                {
                    UpdateConfigValue(lines, "line_name", linka);
                }
                
                UpdateConfigValue(lines, "datetime", omsiTime.ToString());
                UpdateConfigValue(lines, "local_datetime", omsiTime.ToString());
                UpdateConfigValue(lines, "stop_count", remaining.ToString());
                UpdateConfigValue(lines, "last_update", omsiTime.ToString());
                UpdateConfigValue(lines, "state_info", omsiStateInfo.ToString());

                // Prázdné znaky na autobusech
                if (linka == "177" || linka == "195" || linka == "905")
                {
                    UpdateConfigValue(lines, "color_scheme", "2");
                }
                else
                {
                    UpdateConfigValue(lines, "color_scheme", "1");
                }

                // sanitizeTag removes a one-letter tag like <A> together with one space or
                // underscore directly before it. tagRx captures that letter, and zoneRx removes
                // _kz only when a tag follows it or it ends the text.
                var sanitizeTag = new Regex(@"[ _]?[<]([A-Z])[>]");
                var tagRx = new Regex(@"<([A-Z])>");
                var zoneRx = new Regex(@"_kz(?=<|$)", RegexOptions.IgnoreCase);

                // ➊ názvy
                var bodyLines1 = detailed
                .Select((s, i) =>
                    {
                        // A name "Stop_West <B>" becomes "Stop_West" here and "Stop West" on the
                        // next line, and index 0 is the first stop left after trimming.
                        string raw = sanitizeTag.Replace(s.Name, "");      // odstraní “<A>”, mezery i podtržítka
                        raw = raw.Replace("_", " ");                       // podtržítka volíme místo mezery
                        return $"{i}={raw}";
                    })
                .ToList();
                UpdateConfigSection(lines, "[name]", bodyLines1);

                // ➋ int info
                var bodyLines2 = detailed
                .Select((s, i) =>
                    {
                        // 1) zahoď “..._kz” těsně před tagem nebo koncem, ale ne jiný “kz”
                        string baseName = zoneRx.Replace(s.Code, "");

                        // 2) najdi <A>/<B>/<C> a připrav “_”‑test
                        var m = tagRx.Match(baseName);
                        // '\0' stands for "no tag", which none of the letter tests below match.
                        char on = m.Success ? m.Groups[1].Value[0] : '\0';

                        string noTag = sanitizeTag.Replace(baseName, "");
                        bool hasUnderscore = noTag.Contains('_');

                        // The code "Abc_kz<A>" becomes "Abc<A>", with tag A and no underscore
                        // left, so it gives 1. "Abc_Def<B>" keeps its underscore and gives 9,
                        // "Abc_Def" gives 5 and "Abc" gives 0. An underscore directly before the
                        // tag goes with the tag, so "Abc_<C>" gives 3.
                        int info =
                             hasUnderscore && on == 'A' ? 8 :
                             hasUnderscore && on == 'B' ? 9 :
                             hasUnderscore && on == 'C' ? 10 :
                             hasUnderscore ? 5 :
                             on == 'A' ? 1 :
                             on == 'B' ? 2 :
                             on == 'C' ? 3 : 0;

                        return $"{i}={info}";
                    })
                .ToList();
                UpdateConfigSection(lines, "[info]", bodyLines2);

                // ➌ typy
                var bodyLines3 = detailed
                  .Select((s, i) =>
                        $"{i}={(i == detailed.Count - 1 ? 2 : s.Flags.Equals("ZZ", StringComparison.OrdinalIgnoreCase) ? 4 : s.Flags.Equals("ZZ1", StringComparison.OrdinalIgnoreCase) ? 5 : s.Flags.Equals("1", StringComparison.OrdinalIgnoreCase) ? 1 : 0)}")
                  .ToList();
                // The last listed stop gets 2 whatever its flags. Otherwise the flags ZZ, ZZ1 and
                // 1, in any case, map to 4, 5 and 1, and anything else, including the "-" of
                // unknown codes, maps to 0.
                UpdateConfigSection(lines, "[type]", bodyLines3);

                // ➍ tarif
                var bodyLines4 = detailed
                    .Select((s, i) => $"{i}={s.Zone}")
                    .ToList();
                // Zone text is copied as is, and codes missing from the stop table give "-".
                UpdateConfigSection(lines, "[tarif]", bodyLines4);

                // ➎ time
                int hour = oh.Globals.Time.Hour;
                int minute = oh.Globals.Time.Minute;
                // Taken from the game clock as H:MM, for example 7:05, unlike the datetime keys,
                // which use the stopwatch estimate.
                string customTime = $"{hour}:{minute:D2}";
                var bodyLines5 = new List<string> { customTime };
                UpdateConfigSection(lines, "[time]", bodyLines5, overwrite: true);

                // Zapsání pokud se změnila data
                if (updateNeeded)
                {
                    // When nothing changed, every in-memory edit is dropped, so the keys on disk
                    // advance only on saving passes.
                    File.WriteAllLines(optionsCfgPath, lines, Encoding.GetEncoding(1250));
                    Console.WriteLine($"options.cfg přepsáno, st_aktiv změněno na");
                }
            }
            catch (Exception ex)
            {
                // A read or write failure is reported and the loop goes on with the next pass.
                Console.WriteLine("Chyba při zápisu do options.cfg: " + ex.Message);
            }

            // Výpis do konzole
            Console.WriteLine("{0,-4} {1,-30}", "idx", "Název zastávky");
            Console.WriteLine(new string('-', 40));
            for (int i = 0; i < detailed.Count; i++)
                Console.WriteLine("{0,-4} {1,-30}", i, detailed[i].Name);

            await Task.Delay(2000);
        }
    }

    /// <summary>
    /// Only the first line starting with "key=" is replaced; if no such line exists, one is
    /// inserted before the first section, where the section rewrites do not remove it.
    /// </summary>
    static void UpdateConfigValue(List<string> lines, string key, string value)
    {
        for (int i = 0; i < lines.Count; i++)
        {
            // The key is matched by prefix with "=", so "datetime" does not match
            // "local_datetime".
            if (lines[i].StartsWith(key + "=", StringComparison.OrdinalIgnoreCase))
            {
                lines[i] = key + "=" + value;
                return;
            }
        }

        int firstSection = lines.FindIndex(line => line.TrimStart().StartsWith("["));
        lines.Insert(firstSection < 0 ? lines.Count : firstSection, key + "=" + value); // fallback
    }

    static void UpdateConfigSection(List<string> lines, string sectionName, List<string> newContent, bool overwrite = false)
    {
        // The header is matched by trimmed, case-insensitive comparison, and the body runs to the
        // next line whose trimmed text starts with '[' or to the end.
        int sectionStart = lines.FindIndex(line => line.Trim().Equals(sectionName, StringComparison.OrdinalIgnoreCase));
        if (sectionStart >= 0)
        {
            int sectionEnd = sectionStart + 1;
            while (sectionEnd < lines.Count && !lines[sectionEnd].Trim().StartsWith("["))
            {
                sectionEnd++;
            }

            // In both branches the old body is removed and newContent is put in its place, so
            // entries left from a longer earlier list disappear.
            if (overwrite)
            {
                lines.RemoveRange(sectionStart + 1, sectionEnd - sectionStart - 1);
                lines.InsertRange(sectionStart + 1, newContent);
            }
            else
            {
                lines.RemoveRange(sectionStart + 1, sectionEnd - sectionStart - 1);
                lines.InsertRange(sectionStart + 1, newContent);
            }
        }
        else
        {
            // A missing section is appended at the end, after a blank line.
            lines.Add("");
            lines.Add(sectionName);
            lines.AddRange(newContent);
        }
    }

    static string LoadOmsiPathFromConfig()
    {
        // The text file beside the executable holds the OMSI root folder, and the returned path is
        // the lcd texture folder beneath it. A missing or blank file returns null, which makes
        // Main throw.
        var configFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "omsi_path_config.txt");
        if (!File.Exists(configFile)) return null;
        var raw = File.ReadAllText(configFile).Trim();
        return string.IsNullOrWhiteSpace(raw)
            ? null
            : Path.Combine(raw, "Vehicles", "MAN_SD202", "Texture", "Werbung_D86", "D86", "lcd");
    }
}
