using OfficeOpenXml;
using System;
using System.IO;
using System.Threading.Tasks;		

namespace RalmeTo
{
public class ExcelDataLoader
{
    public int TabulkaLinka { get; private set; }
    public int TabulkaSmer { get; private set; }
    public int Prestavka { get; private set; }
    public string prejezd{get; private set;}

 /// <summary>
 /// The path comes from a file relative to the working directory, and its text is used exactly as
 /// read.
 /// </summary>
 private string LoadOmsiPathFromConfig()
        {
            
            if (File.Exists("omsi_path_config.txt"))
            {
                return File.ReadAllText("omsi_path_config.txt");
            }

            return null; // Return null if config file does not exist
        }


    /// <summary>
    /// Finds the row whose first column equals the given trip number and stores its line,
    /// direction, break and fifth column; on any failure the properties keep their previous values,
    /// the error is written to the console and the exception is passed on to the caller.
    /// </summary>
    public async Task NactiDataZTabulky(int linka, int poradi, int spoj, int den)
{
    try
    {
        string omsi2Path = LoadOmsiPathFromConfig();
        // The parts are joined without separators, so different argument sets can map to the same
        // file name, e.g. 1,12,3 and 11,2,3 both give 1123.xlsx.
        string fileName = $"{linka}{poradi}{den}.xlsx";
        string filePath = Path.Combine(omsi2Path, @"Vehicles\ADUrbanway-Fam\Tabulky", fileName);

        if (!File.Exists(filePath))
        {
            throw new FileNotFoundException($"Soubor {fileName} nebyl nalezen.");
        }

        using (var package = new ExcelPackage(new FileInfo(filePath)))
        {
            ExcelWorksheet worksheet = package.Workbook.Worksheets[0];

            int totalRows = worksheet.Dimension.Rows;

            // Row 1 is a header; rows are scanned top-down and the first match wins.
            for (int row = 2; row <= totalRows; row++)
            {
                int currentSpoj = Convert.ToInt32(worksheet.Cells[row, 1].Value);

                if (currentSpoj == spoj)
                {
                    TabulkaLinka = Convert.ToInt32(worksheet.Cells[row, 2].Value);
                    TabulkaSmer = Convert.ToInt32(worksheet.Cells[row, 3].Value);
                    Prestavka = Convert.ToInt32(worksheet.Cells[row, 4].Value);
                    // A fifth cell holding a number rather than text makes this cast throw, which
                    // ends up in the catch below.
                    prejezd = (string)worksheet.Cells[row, 5].Value;
                    return;
                }
            }

            // Thrown inside the try, so a missing trip is reported on the console and then to
            // the caller.
            throw new Exception($"Spoj {spoj} nebyl nalezen v tabulce {fileName}.");
        }
    }
    catch (Exception ex)
    {
        Console.WriteLine($"Chyba při načítání dat z tabulky: {ex.Message}");
        throw;
    }
}


    
}
}
