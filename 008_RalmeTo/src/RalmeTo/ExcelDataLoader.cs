/*
 * Looks up one trip's row in a timetable workbook and exposes its fields through properties.
 * NactiDataZTabulky resets every result, builds the file name from line, order and day under the
 * configured OMSI folder, then scans the first worksheet for the row whose first column equals the
 * trip number. Callers read HasResult and LastLoadStatus after the call; the returned task is
 * already completed, so the work runs synchronously and each load overwrites the last.
 */
using System;
using System.IO;
using System.Windows.Forms;
using OfficeOpenXml;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using RalmeTo.Services;

namespace RalmeTo
{
    public class ExcelDataLoader
    {
        public int TabulkaLinka { get; private set; }
        public int TabulkaSmer { get; private set; }
        public int Prestavka { get; private set; }
        public string prejezd { get; private set; } = string.Empty;
        public bool HasResult { get; private set; }
        public ExcelDataLoadStatus LastLoadStatus { get; private set; }

        private string LoadOmsiPathFromConfig()
        {
            return AppPaths.LoadOmsiPath();
        }

        public Task NactiDataZTabulky(int linka, int poradi, int spoj, int den)
        {
            // Reset first so a missing file, absent row or exception never leaves values from an
            // earlier call.
            HasResult = false;
            LastLoadStatus = ExcelDataLoadStatus.None;
            TabulkaLinka = 0;
            TabulkaSmer = 0;
            Prestavka = 0;
            prejezd = string.Empty;

            try
            {
                var omsiPath = LoadOmsiPathFromConfig();
                // Numbers are joined with no separator, e.g. linka 12, poradi 3, den 1 gives
                // "1231.xlsx".
                var fileName = $"{linka}{poradi}{den}.xlsx";
                var filePath = Path.Combine(omsiPath, "Vehicles\\ADUrbanway-Fam\\Tabulky", fileName);

                if (!File.Exists(filePath))
                {
                    LastLoadStatus = ExcelDataLoadStatus.NotFound;
                    return Task.CompletedTask;
                }

                using (var package = new ExcelPackage(new FileInfo(filePath)))
                {
                    // EPPlus 4 counts worksheets from 1 unless told otherwise.
                    package.Compatibility.IsWorksheets1Based = false;
                    var worksheet = package.Workbook.Worksheets[0];
                    int dimRows = worksheet.Dimension.Rows;

                    // Row 1 is skipped as a header, and the first matching row wins.
                    for (int row = 2; row <= dimRows; row++)
                    {
                        // An empty cell converts to 0; non-numeric text throws and ends in the
                        // catch, as does an empty sheet with no Dimension.
                        var spojVal = Convert.ToInt32(worksheet.Cells[row, 1].Value);
                        if (spojVal == spoj)
                        {
                            TabulkaLinka = Convert.ToInt32(worksheet.Cells[row, 2].Value);
                            TabulkaSmer = Convert.ToInt32(worksheet.Cells[row, 3].Value);
                            Prestavka = Convert.ToInt32(worksheet.Cells[row, 4].Value);
                            prejezd = Convert.ToString(worksheet.Cells[row, 5].Value) ?? string.Empty;
                            // A matched row whose line is 0 or blank counts as Miss, though the
                            // other fields are still filled.
                            HasResult = TabulkaLinka > 0;
                            LastLoadStatus = HasResult ? ExcelDataLoadStatus.Success : ExcelDataLoadStatus.Miss;
                            return Task.CompletedTask;
                        }
                    }
                }

                // Reached when no row matches, so the status is the same as for a missing file.
                LastLoadStatus = ExcelDataLoadStatus.NotFound;
            }
            catch (Exception ex)
            {
                LastLoadStatus = ExcelDataLoadStatus.TransientFailure;
                Console.WriteLine("Chyba při načítání dat z tabulky: " + ex.Message);
            }

            return Task.CompletedTask;
        }
    }
}
