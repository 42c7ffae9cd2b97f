/*
 * Prunes cached navigation JPEG tiles in the vehicle texture folder around a given center tile.
 * Each file name is read as x_y_line_direction.jpg. The center tile is kept whatever its line or
 * direction, tiles more than one step away on either axis are deleted, and neighboring tiles stay
 * only when both line and direction match the current ones. Deletions, kept tiles and delete
 * errors are written to the console.
 */
using System;
using System.IO;

namespace RalmeTo
{
public class ImageCleaner
{
    public void DeleteImagesWithDifferentLinkOrNotNeighbor(string omsi2Path, string currentLinka, int xtile, int ytile, string currentDirection)
    {
        string directoryPath = Path.Combine(omsi2Path, @"vehicles/ADUrbanway-Fam/Texture/navigace");
        if (Directory.Exists(directoryPath))
        {
            string[] files = Directory.GetFiles(directoryPath, "*.jpg");

            foreach (string filePath in files)
            {
                string fileName = Path.GetFileName(filePath);
                string[] parts = fileName.Split('_');

                // Names with fewer than four underscore-separated parts are skipped silently. For
                // example, 12_34_5_A.jpg splits into 12, 34, 5 and A.jpg, and any parts after the
                // fourth are ignored.
                if (parts.Length >= 4)
                {
                    int fileXTile = int.Parse(parts[0]);
                    int fileYTile = int.Parse(parts[1]);
                    string fileLink = parts[2];
                    // With exactly four parts, only the fourth carries the extension, so stripping
                    // .jpg leaves the bare direction: A in the example above.
                    string fileDirection = parts[3].Replace(".jpg", "");

                    // Zabránění promazání obrázku, kde jsou xtile a ytile stejné jako poslední stažené
                    bool isCenterTileImage = fileXTile == xtile && fileYTile == ytile;

                    if (isCenterTileImage)
                    {
                        Console.WriteLine($"Center tile image: {fileName} will not be deleted based on line or direction.");
                    }
                    else
                    {
                        // Mazání obrázků, které nejsou aktuální linkou ani směrem, nebo nesousedí se středovým obrázkem
                        int xTileDifference = Math.Abs(fileXTile - xtile);
                        int yTileDifference = Math.Abs(fileYTile - ytile);
                        // With center (10,20), a file at (12,20) gives differences 2 and 0 and is
                        // deleted. A file at (11,21) gives 1 and 1 and falls through to the line
                        // and direction test.
                        if (xTileDifference > 1 || yTileDifference > 1)
                        {
                            // A failed delete is only logged, so the scan goes on with the
                            // remaining files.
                            try
                            {
                                File.Delete(filePath);
                                Console.WriteLine($"Deleted image: {fileName}");
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine($"Error deleting file {fileName}: {ex.Message}");
                            }
                        }
                        else if (fileLink != currentLinka || fileDirection != currentDirection)
                        {
                            // The tile here is an adjacent neighbor, so it is removed only because
                            // it belongs to another line or direction.
                            try
                            {
                                File.Delete(filePath);
                                Console.WriteLine($"Deleted image: {fileName} due to line or direction mismatch.");
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine($"Error deleting file {fileName}: {ex.Message}");
                            }
                        }
                        else
                        {
                            Console.WriteLine($"Neighboring image: {fileName} retained.");
                        }
                    }
                }
            }
        }
        else
        {
            // A missing folder leaves nothing to clean; it is reported, not created.
            Console.WriteLine($"Directory {directoryPath} does not exist.");
        }
    }
}
}
