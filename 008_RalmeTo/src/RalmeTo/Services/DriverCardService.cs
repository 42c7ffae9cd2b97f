/*
 * Composes a driver card bitmap from a photo, a fixed-size template and three text lines, then
 * writes it as PNG into every supported vehicle texture folder found under the given omsiRoot.
 * InstallCard ties the steps together: it loads both images as detached copies, renders once, and
 * saves that same bitmap to each installed target. Every file write goes through
 * SavePngAtomically. Both drawing paths share the quality settings from
 * ConfigureHighQualityGraphics.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO;

namespace RalmeTo.Services;

/// <summary>
/// Renders driver cards from the 1000 × 639 template and a 420 × 533 photo slot.
/// </summary>
public static class DriverCardService
{
    public const int CardWidth = 1000;
    public const int CardHeight = 639;
    public const int PhotoWidth = 420;
    public const int PhotoHeight = 533;
    public const string TargetRelativePath = @"Vehicles\ADUrbanway-Fam\Texture\kartaridice.png";
    public const string SorTargetRelativePath = @"Vehicles\SOR NB\Texture\kartaridice.png";
    /// <summary>
    /// This order fixes the order of GetInstalledTargetPaths. The first entry is the one
    /// InstallCard returns and the one FindInstalledCard checks first.
    /// </summary>
    private static readonly string[] SupportedTargetRelativePaths =
    [
        TargetRelativePath,
        SorTargetRelativePath,
    ];

    /// <summary>
    /// Returns the first supported path whether or not that vehicle is installed.
    /// </summary>
    public static string GetTargetPath(string omsiRoot)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(omsiRoot);
        return Path.GetFullPath(Path.Combine(omsiRoot, TargetRelativePath));
    }

    /// <summary>
    /// A target counts as installed when its vehicle folder, two levels above the file, exists. The
    /// Texture folder itself may be missing, because SavePngAtomically creates it. Returns an empty
    /// list when no vehicle is found.
    /// </summary>
    public static IReadOnlyList<string> GetInstalledTargetPaths(string omsiRoot)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(omsiRoot);
        var root = Path.GetFullPath(omsiRoot);
        var result = new List<string>(SupportedTargetRelativePaths.Length);
        foreach (var relativePath in SupportedTargetRelativePaths)
        {
            var vehicleDirectory = Path.GetDirectoryName(Path.GetDirectoryName(relativePath));
            if (Directory.Exists(Path.Combine(root, vehicleDirectory!)))
            {
                result.Add(Path.GetFullPath(Path.Combine(root, relativePath)));
            }
        }

        return result;
    }

    /// <summary>
    /// Returns the first installed target that already holds a card file, or null if none does.
    /// </summary>
    public static string? FindInstalledCard(string omsiRoot) =>
        GetInstalledTargetPaths(omsiRoot).FirstOrDefault(File.Exists);

    /// <summary>
    /// An explicit path must exist, otherwise a FileNotFoundException is thrown without trying the
    /// bundled locations. Without one, the copy under Assets wins over one beside the executable,
    /// and the error names the Assets location.
    /// </summary>
    public static string GetBundledTemplatePath(string? explicitTemplatePath = null)
    {
        if (!string.IsNullOrWhiteSpace(explicitTemplatePath))
        {
            var explicitPath = Path.GetFullPath(explicitTemplatePath);
            return File.Exists(explicitPath)
                ? explicitPath
                : throw new FileNotFoundException("Šablona karty řidiče nebyla nalezena.", explicitPath);
        }

        string[] candidates =
        [
            Path.Combine(AppContext.BaseDirectory, "Assets", "DriverCard", "karta.png"),
            Path.Combine(AppContext.BaseDirectory, "karta.png"),
        ];

        foreach (var candidate in candidates)
        {
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }

        throw new FileNotFoundException("V instalaci launcheru chybí šablona Assets\\DriverCard\\karta.png.", candidates[0]);
    }

    /// <summary>
    /// Images are loaded and the card is rendered before targets are looked up, so a bad photo or
    /// template is reported ahead of a missing vehicle. Targets are written one by one, and a
    /// failure on a later one leaves earlier ones already replaced. Returns the first target
    /// written.
    /// </summary>
    public static string InstallCard(string omsiRoot, string photoPath, string firstName, string lastName, string personalNumber, string? templatePath = null)
    {
        using var photo = LoadBitmapUnlocked(photoPath);
        using var template = LoadBitmapUnlocked(GetBundledTemplatePath(templatePath));
        using var rendered = RenderCard(photo, template, firstName, lastName, personalNumber);
        var targets = GetInstalledTargetPaths(omsiRoot);
        if (targets.Count == 0)
        {
            throw new DirectoryNotFoundException("V nastavené instalaci OMSI nebyl nalezen podporovaný autobus ADUrbanway-Fam ani SOR NB.");
        }

        foreach (var target in targets)
        {
            SavePngAtomically(rendered, target);
        }

        return targets[0];
    }

    /// <summary>
    /// The caller owns and must dispose the returned bitmap. Text is trimmed only after validation,
    /// and since whitespace-only input is rejected, the trimmed text is never empty.
    /// </summary>
    public static Bitmap RenderCard(Image photo, Image template, string firstName, string lastName, string personalNumber)
    {
        ArgumentNullException.ThrowIfNull(photo);
        ArgumentNullException.ThrowIfNull(template);
        ArgumentException.ThrowIfNullOrWhiteSpace(firstName);
        ArgumentException.ThrowIfNullOrWhiteSpace(lastName);
        ArgumentException.ThrowIfNullOrWhiteSpace(personalNumber);

        // The bundled template is fixed-size; other sizes are rejected.
        if (template.Width != CardWidth || template.Height != CardHeight)
        {
            throw new InvalidDataException($"Šablona karty musí mít rozměr {CardWidth} × {CardHeight} px.");
        }

        var output = new Bitmap(CardWidth, CardHeight, PixelFormat.Format32bppArgb);
        using var graphics = Graphics.FromImage(output);
        ConfigureHighQualityGraphics(graphics);
        graphics.Clear(Color.White);
        // The photo is drawn first and the template over it, so the photo shows only where the
        // template is transparent. The template's opaque pixels cover the rest of it.
        graphics.DrawImage(photo, new Rectangle(35, 51, PhotoWidth, PhotoHeight));
        graphics.DrawImageUnscaled(template, 0, 0);

        // Sizes are in points, the default unit of this Font constructor.
        using var boldFont = new Font("Calibri", 37, FontStyle.Bold);
        using var regularFont = new Font("Calibri", 37, FontStyle.Regular);
        using var numberFont = new Font("Bahnschrift Semibold", 37, FontStyle.Regular);
        using var brush = new SolidBrush(Color.Black);

        // Text anchors are fixed top-left positions in template pixels, which are valid only for
        // the 1000 × 639 layout checked above.
        graphics.DrawString(lastName.Trim(), boldFont, brush, new PointF(495, 100));
        graphics.DrawString(firstName.Trim(), regularFont, brush, new PointF(495, 150));
        graphics.DrawString(personalNumber.Trim(), numberFont, brush, new PointF(691, 400));

        return output;
    }

    /// <summary>
    /// Stretches the source to exactly 420 × 533 without keeping its aspect ratio. It is drawn over
    /// white, so transparent areas become white.
    /// </summary>
    public static void StoreSourcePhoto(string sourcePath, string destinationPath)
    {
        using var source = LoadBitmapUnlocked(sourcePath);
        using var output = new Bitmap(PhotoWidth, PhotoHeight, PixelFormat.Format32bppArgb);
        // The Graphics is disposed before saving, so all drawing is finished when the bitmap is
        // written.
        using (var graphics = Graphics.FromImage(output))
        {
            ConfigureHighQualityGraphics(graphics);
            graphics.Clear(Color.White);
            graphics.DrawImage(source, new Rectangle(0, 0, PhotoWidth, PhotoHeight));
        }

        SavePngAtomically(output, destinationPath);
    }

    /// <summary>
    /// The FileShare flags let other processes keep writing to or deleting the file while it is
    /// read. Image.FromStream needs its stream for the image's whole lifetime, so the pixels are
    /// copied into a new Bitmap and both the stream and the decoded image are released on return.
    /// </summary>
    public static Bitmap LoadBitmapUnlocked(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
        using var image = Image.FromStream(stream, useEmbeddedColorManagement: true, validateImageData: true);
        return new Bitmap(image);
    }

    public static void SavePngAtomically(Image image, string destinationPath)
    {
        ArgumentNullException.ThrowIfNull(image);
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationPath);

        var fullTarget = Path.GetFullPath(destinationPath);
        var directory = Path.GetDirectoryName(fullTarget) ?? throw new InvalidDataException("Cílová cesta karty nemá platnou složku.");
        Directory.CreateDirectory(directory);
        // The temporary file sits in the target folder so the final move stays on one volume. The
        // GUID keeps concurrent saves to the same target from colliding.
        var temporary = Path.Combine(directory, $".{Path.GetFileName(fullTarget)}.{Guid.NewGuid():N}.tmp");
        try
        {
            image.Save(temporary, ImageFormat.Png);
            // Overwrite replaces an existing card. If Save throws, the target is left untouched
            // and the finally block removes the partial temporary file.
            File.Move(temporary, fullTarget, overwrite: true);
        }
        finally
        {
            try { File.Delete(temporary); } catch { /* Atomic move normally leaves no temp file. */ }
        }
    }

    /// <summary>
    /// Applied before any drawing, so the scaled photo and the text both get bicubic resampling and
    /// anti-aliasing.
    /// </summary>
    private static void ConfigureHighQualityGraphics(Graphics graphics)
    {
        graphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
        graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
        graphics.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
    }
}
