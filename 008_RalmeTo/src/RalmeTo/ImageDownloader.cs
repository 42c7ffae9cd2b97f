using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using System.IO;
using OfficeOpenXml;
using System.Text.RegularExpressions; // Pro regex parsování navigace.txt

namespace RalmeTo
{
    /// <summary>
    /// Holds one HttpClient for every download; Dispose releases it, so an instance must be
    /// disposed once downloads are finished.
    /// </summary>
    public class ImageDownloader : IDisposable
    {
        // Google Drive odkaz pro přímé stažení (pomocí "uc?export=download&id=")
        private const string GoogleDriveBaseUrl = "https://drive.google.com/uc?export=download&id=";

        // Mapa: NázevObrázku -> ID souboru na Google Drive.
        private Dictionary<string, string> driveFileMap = new Dictionary<string, string>();

        private string linka1;
        private string smer1;
        private string previousLinka;
        private string previousJraktiv;
        private HttpClient httpClient;
        private static bool wasErrorShown = false; // Proměnná pro sledování, zda už byla zobrazena chyba

        // Při vytvoření instance se hned spustí načtení mapování z TXT
        public ImageDownloader()
        {
            
            httpClient = new HttpClient();
            LoadMappingFromTxt();
        }


        /// <summary>
        /// Stores the values on the instance, but ProcessImageDownload builds the name from its own
        /// linka1 and smer1 parameters instead.
        /// </summary>
        public void SetLinkaAndSmer(string linka1, string smer1) //Setting specific line 
        {
            this.linka1 = linka1;
            this.smer1 = smer1;
        }

        // Reads the OMSI path from "omsi_path_config.txt"
        private string LoadOmsiPathFromConfig()
        {
            if (File.Exists("omsi_path_config.txt"))
            {
                return File.ReadAllText("omsi_path_config.txt").Trim();
            }
            return null;
        }

        private void LoadMappingFromTxt()
        {
            string omsiPath = LoadOmsiPathFromConfig();
            if (omsiPath == null)
            {
                Console.WriteLine("Cesta k OMSI není definována.");
                return;
            }
            // The mapping is read only once, in the constructor; edits to navigace.txt are picked
            // up only by a new instance.
            string txtPath = Path.Combine(omsiPath, "Vehicles", "ADUrbanway-Fam", "Texture", "navigace", "navigace.txt");
            if (!File.Exists(txtPath))
            {
                Console.WriteLine("Soubor " + txtPath + " neexistuje.");
                return;
            }

            try
            {
                var lines = File.ReadAllLines(txtPath);
                foreach (var line in lines)
                {
                    // Blank lines and lines without a comma are skipped before the regex runs;
                    // lines that still fail the pattern are ignored silently.
                    if (string.IsNullOrWhiteSpace(line) || !line.Contains(","))
                        continue;
                    // Regex předpokládá formát:  "název souboru","ID"
                    var match = Regex.Match(line, "^\\s*\"(.*?)\"\\s*,\\s*\"(.*?)\"\\s*$");
                    if (match.Success)
                    {
                        string fileName = match.Groups[1].Value.Trim();
                        string fileId = match.Groups[2].Value.Trim();
                        // A later line with the same name overwrites the earlier ID, so the last
                        // entry in the file wins.
                        driveFileMap[fileName] = fileId;
                    }
                }
                Console.WriteLine($"Načteno {driveFileMap.Count} položek z {txtPath}.");
            }
            catch (Exception ex)
            {
                Console.WriteLine("Chyba při načítání souboru " + txtPath + ": " + ex.Message);
            }
        }

        // Vrátí ID na Google Drive podle zadaného názvu obrázku (imageName)
        // POZOR: musí být stejné, na což se klíče v driveFileMap mapují
        public string GetDriveFileIdByName(string imageName)
        {
            // Pokusí se najít název v mapě
            if (driveFileMap.TryGetValue(imageName, out string fileId))
            {
                // Lookup is exact and case-sensitive, so spreadsheet text must match the quoted
                // name in navigace.txt character for character.
                return fileId;
            }

            // Pokud název nebyl nalezen
            return "-1";
        }

        // Web Google Drive download
        public async Task DownloadImageFromDrive(string fileId, string savePath)
        {
            string fileUrl = GoogleDriveBaseUrl + fileId;
            // Any reply with a success status is written to disk, whatever the content type of the
            // body.
            using (var response = await httpClient.GetAsync(fileUrl))
            {
                if (response.IsSuccessStatusCode)
                {

                    // FileMode.Create truncates an existing file, so calling this directly
                    // replaces an image that is already there.
                    using (var fs = new FileStream(savePath, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        await response.Content.CopyToAsync(fs);
                    }
                    Console.WriteLine("Obrázek stažen: " + savePath);
                }
                else
                {
                    // This exception is caught and only logged by ProcessImageDownload, so a
                    // failed download does not reach its caller.
                    throw new Exception($"Chyba při stahování souboru: {response.StatusCode}");
                }
            }
        }

        // Hlavní metoda: vybere název obrázku z Excelu (textově) a stáhne odpovídající soubor z Google Drive
        public async Task ProcessImageDownload(string excelFilePath, int row, int column, string savePath, string linka1, string smer1, int jraktiv)
        {
            try
            {
                // Jmeno pro mapovani
                string imageName = jraktiv == 1 ? GetValueFromExcel(excelFilePath, row, column) + linka1 + smer1 : GetValueFromExcel(excelFilePath, row, column);

                // ID souboru v Google Drive podle zadaného názvu z Excelu
                string fileId = GetDriveFileIdByName(imageName);

                // Pokud je ID "-1" => `imageName` nebylo nalezeno v TXT
                if (fileId == "-1")
                {
                    // A name missing from the mapping ends the call quietly, with no log line and
                    // no file written.
                    return;
                }
                else
                {
                    // Kontrola, zda obrázek již existuje
                    if (File.Exists(savePath))
                    {
                        // Only the presence of savePath is checked, so a stale or partial file at
                        // that path is never downloaded again.
                        Console.WriteLine($"Obrázek '{imageName}' již existuje ve složce. Přeskakuji stahování.");
                        return; // Skip the download if the image already exists
                    }
                    // Stáhneme z Google Drive
                    await DownloadImageFromDrive(fileId, savePath);
                }

            }
            catch (Exception ex)
            {
                // Every failure, including a missing workbook or an empty cell, ends here; the
                // method itself never throws.
                Console.WriteLine("Chyba při stahování obrázku: " + ex.Message);
            }
        }

        //Mazani obrazku 
        public void DeleteDownloadedImages(string omsi2Path)
        {
            // Zjistí, kde je složka s obrázky
            string imagesFolder = Path.Combine(omsi2Path, "vehicles", "ADUrbanway-Fam", "Texture", "navigace");

            if (Directory.Exists(imagesFolder))
            {
                // Find all JPEG images in the folder
                var files = Directory.GetFiles(imagesFolder, "*.jpg");
                foreach (var file in files)
                {
                    try
                    {
                        // Delete the JPEG image
                        File.Delete(file);
                        Console.WriteLine($"Soubor '{file}' byl úspěšně smazán.");
                    }
                    catch (Exception ex)
                    {
                        // One file that cannot be deleted is logged and the loop moves on to the
                        // remaining files.
                        Console.WriteLine($"Chyba při mazání souboru '{file}': {ex.Message}");
                    }
                }
            }
        }

        // Uvolní HttpClient
        public void Dispose()
        {
            httpClient?.Dispose();
        }

        // Čte textovou hodnotu z Excelu (předpokládá .xlsx, OfficeOpenXml)
        private string GetValueFromExcel(string filePath, int row, int column)
        {
            if (!File.Exists(filePath))
            {
                throw new FileNotFoundException("Excel soubor nebyl nalezen.");
            }

            using (ExcelPackage package = new ExcelPackage(new FileInfo(filePath)))
            {
                // Only the first worksheet is read; row and column are 1-based EPPlus indexes.
                ExcelWorksheet worksheet = package.Workbook.Worksheets[0];
                // Text returns the formatted display string, so a number cell such as 5 formatted
                // as "005" yields "005".
                var cellValue = worksheet.Cells[row, column].Text;
                if (string.IsNullOrEmpty(cellValue))
                    throw new Exception("Buňka je prázdná nebo neexistuje.");
                return cellValue;
            }
        }
    }
}
