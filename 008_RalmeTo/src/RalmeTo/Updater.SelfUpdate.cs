using System.Diagnostics;
using System.Net.Http;
using RestSharp;

namespace Ralmeto
{
    internal partial class Updater
    {
#if false // Repeats of updater.cs.
        public class ProductVersion
        {
            public int id { get; set; }
            public string? product_name { get; set; }
            public string? version_string { get; set; }
            public string? uploadthing_file_id { get; set; }
            public string? product_show_name { get; set; }
            public bool is_public { get; set; }
        }

        public class AvailableProducts
        {
            public string? product_name { get; set; }
            public string? product_show_name { get; set; }

            public override string ToString()
            {
                // Toto se zobrazí v comboBoxu
                return product_show_name;
            }
        }

        public class AppVersion
        {
            public string? product_name { get; set; }
            public string? version_string { get; set; }
        }

#endif
        public Updater()
        {
            System.Diagnostics.Debug.WriteLine(getAppVersion().ToString());
        }

#if false // Repeat of updater.cs.
        public Version getAppVersion()
        {
            var assembly = System.Reflection.Assembly.GetExecutingAssembly();
            var version = assembly.GetName().Version;
            return version ?? new Version(0, 0, 0);
        }
#endif

        private async Task<ProductVersion?> GetAppLatestVersion()
        {
            var versionsArray = await ProductFetcher.GetVersion("launcher");
            if (versionsArray != null && versionsArray.Length > 0)
                return versionsArray[^1];
            else
                return null;
        }

        public async void VersionModal()
        {
            var currentVersion = getAppVersion();

            var newestProduct = await GetAppLatestVersion();

            if (newestProduct != null &&
                new Version(newestProduct.version_string!) > currentVersion)
            {
                var versionString = newestProduct.version_string!;
                var downloadsDir = Helpers.getDownloads();
                var zipFileName = $"launcher_{versionString}.zip";
                var zipFilePath = Path.Combine(downloadsDir, zipFileName);
                var extractDir = Path.Combine(downloadsDir, $"launcher_{versionString}");

                MessageBox.Show(
                    $"Existuje novější verze launcheru ({versionString}). Archiv se stáhne jako {zipFileName}.",
                    "Aktualizace",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);

                string url = "https://APP_ID.ufs.sh/f/" + newestProduct.uploadthing_file_id;
                System.Diagnostics.Debug.WriteLine("Stahuji z URL: " + url);

                // --- Zobrazíme waiter.ShowDialog() v novém vlákně ---
                System.Threading.Thread dialogThread = new System.Threading.Thread(() =>
                {
                    waiter dialog = new waiter();
                    dialog.ShowDialog();
                });
                dialogThread.SetApartmentState(System.Threading.ApartmentState.STA);
                dialogThread.Start();
                // --- konec bloku ---

                try
                {
                using (var client = new HttpClient())
                {

                    using (var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
                    {
                        response.EnsureSuccessStatusCode();

                        using (var contentStream = await response.Content.ReadAsStreamAsync())
                        using (var fileStream = new FileStream(zipFilePath, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true))
                        {
                            await contentStream.CopyToAsync(fileStream);
                        }

                        if (Directory.Exists(extractDir))
                            Directory.Delete(extractDir, true);

                        System.IO.Compression.ZipFile.ExtractToDirectory(zipFilePath, extractDir);
                        Debug.WriteLine("Archiv rozbalen do: " + extractDir);

                        // Nově: Najít adresář, kde byl spuštěn tento program (starý launcher)
                        string? oldLauncherDir = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);

                        // Cesta k položkám ke kopírování (buď soubor nebo složka)
                        string[] itemsToCopy = { "versions.json", "omsi_path_config.txt" };

                        foreach (string item in itemsToCopy)
                        {
                            string srcPath = Path.Combine(oldLauncherDir, item);
                            string dstPath = Path.Combine(extractDir, item);

                            if (Directory.Exists(srcPath))
                            {
                                // Pokud existuje cílová složka, smazat ji
                                if (Directory.Exists(dstPath))
                                    Directory.Delete(dstPath, true);
                                Directory.Move(srcPath, dstPath);
                                Debug.WriteLine($"Přesun složky {item}: {srcPath} → {dstPath}");
                            }
                            else if (File.Exists(srcPath))
                            {
                                File.Copy(srcPath, dstPath, true);
                                Debug.WriteLine($"Kopírování souboru {item}: {srcPath} → {dstPath}");
                            }
                            else
                            {
                                Debug.WriteLine("Nepodařilo se najít položku ke kopírování: " + srcPath);
                            }
                        }

                        // Otevřeme novou složku
                        try
                        {
                            Process.Start(new ProcessStartInfo
                            {
                                FileName = extractDir,
                                UseShellExecute = true,
                                Verb = "open"
                            });
                        }
                        catch (Exception ex)
                        {
                            Debug.WriteLine("Nelze otevřít složku: " + ex.Message);
                        }

                        MessageBox.Show(
                            "Stahování, instalace i otevření složky byly úspěšné.",
                            "Hotovo",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Information);

                        Application.Exit();
                        return;
                    }
                }
                }
                catch (Exception ex)
                {
                    Debug.WriteLine("Aktualizace se nezdařila: " + ex.Message);
                    MessageBox.Show(
                        "Stažení nebo instalace aktualizace se nezdařila: " + ex.Message,
                        "Aktualizace",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                }


            }




        }

    }


}
