using System.Security.Cryptography;
using Ralmeto;
using static Ralmeto.Updater;

namespace RalmeTo;

/// <summary>
/// Lists the products with the installed version and the versions the server offers, and downloads
/// the chosen one into the launcher's Downloads folder; a download whose size or SHA-256 differs
/// from the server's record is deleted, a good one becomes the installed version in versions.json.
/// </summary>
public partial class UpdateForm : BaseForm
{
    /// <summary>
    /// Installed versions per product: loaded in Load, written back to versions.json only after a
    /// download passes MatchesServerRecord.
    /// </summary>
    private readonly VersionDefs versionDefs = new();

    public UpdateForm()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The OMSI folder, or null when none is configured.
    /// </summary>
    public static string? LoadOmsiPathFromConfig()
    {
        string omsiPath = AppPaths.LoadOmsiPath();
        // A configured path of length zero is treated as not configured.
        return omsiPath.Length > 0 ? omsiPath : null;
    }

    private async void UpdateForm_Load(object? sender, EventArgs e)
    {
        // Versions must be loaded before the combo is filled, because setting SelectedIndex raises
        // SelectedIndexChanged, which reads versionDefs.
        await versionDefs.LoadVersions();
        AvailableProducts[]? products = await ProductFetcher.getAvailableProducts();
        if (products == null)
        {
            lblStatus.Text = "Seznam produktů se nepodařilo načíst ze serveru.";
            return;
        }
        cmbProducts.Items.AddRange(products);
        // Selecting the first product fills its version list; with no products nothing is selected
        // and the list stays empty.
        if (products.Length > 0)
            cmbProducts.SelectedIndex = 0;
    }

    private async void cmbProducts_SelectedIndexChanged(object? sender, EventArgs e)
    {
        if (cmbProducts.SelectedItem is not AvailableProducts product)
            return;
        lblInstalled.Text = "Nainstalovaná verze: " + InstalledVersion(product);
        // Cleared before the fetch, so a failed fetch leaves no versions of the previous product
        // listed.
        lstVersions.Items.Clear();
        ProductVersion[]? versions = await ProductFetcher.GetVersion(product.product_name);
        if (versions == null)
        {
            lblStatus.Text = "Verze produktu se nepodařilo načíst ze serveru.";
            return;
        }
        lstVersions.Items.AddRange(versions);
    }

    private string InstalledVersion(AvailableProducts product) =>
        versionDefs.appVersions.TryGetValue(product.product_name, out AppVersion? installed)
            ? installed.version_string
            : VersionDefs.getDefaultVersion(product);

    private async void btnDownload_Click(object? sender, EventArgs e)
    {
        if (lstVersions.SelectedItem is not ProductVersion version)
            return;
        string directory = Path.Combine(AppPaths.DataDirectory, "Downloads");
        Directory.CreateDirectory(directory);
        string destination = Path.Combine(directory, $"{version.product_name}_{version.version_string}.zip");

        // Disabled during the download so a second click cannot start another write to the same
        // destination.
        btnDownload.Enabled = false;
        progressBar.Value = 0;
        var downloader = new UploadthingDownloader(version, destination, new Progress<DownloadProgressInfo>(ShowProgress));
        bool downloaded = await downloader.Downloader();
        btnDownload.Enabled = true;
        if (!downloaded)
            return;

        // The check runs only on a completed download; on a mismatch the file is deleted and
        // versions.json is left as it was.
        if (!MatchesServerRecord(version, destination))
        {
            File.Delete(destination);
            lblStatus.Text = "Stažený soubor nesouhlasí s údaji serveru (velikost nebo SHA-256), byl smazán.";
            return;
        }
        versionDefs.appVersions[version.product_name] = new AppVersion
        {
            product_name = version.product_name,
            version_string = version.version_string
        };
        versionDefs.SaveVersions();
        lblInstalled.Text = "Nainstalovaná verze: " + version.version_string;
        lblStatus.Text = "Staženo: " + destination;
    }

    private void ShowProgress(DownloadProgressInfo info)
    {
        switch (info.Status)
        {
            case DownloadStatus.Downloading:
            case DownloadStatus.Completed:
                // TotalBytes of zero would divide by zero. Multiplying before dividing keeps
                // integer precision: 512 of 2048 bytes gives 51200 / 2048 = 25.
                if (info.TotalBytes > 0)
                    progressBar.Value = (int)(info.BytesDownloaded * 100 / info.TotalBytes);
                lblStatus.Text = "Staženo " + Helpers.BytesToString(info.BytesDownloaded);
                break;
            case DownloadStatus.Failed:
                // Without an exception the server gave no signed URL: the account lacks the rights.
                lblStatus.Text = info.Exception != null
                    ? "Stažení selhalo: " + info.Exception.Message
                    : "K této verzi nemáte práva.";
                break;
            case DownloadStatus.Cancelled:
                lblStatus.Text = "Stažení bylo zrušeno.";
                break;
        }
    }

    /// <summary>
    /// A size or SHA-256 the server's record leaves empty is not checked.
    /// </summary>
    private static bool MatchesServerRecord(ProductVersion version, string path)
    {
        // The size is checked before the hash, so a file of the wrong length is never hashed.
        if (version.size_bytes is long size && new FileInfo(path).Length != size)
            return false;
        if (string.IsNullOrEmpty(version.sha256))
            return true;
        using var stream = File.OpenRead(path);
        using var sha256 = SHA256.Create();
        // BitConverter gives uppercase pairs joined by dashes; without the dashes this is 64 hex
        // digits, compared ignoring case.
        string hash = BitConverter.ToString(sha256.ComputeHash(stream)).Replace("-", string.Empty);
        return hash.Equals(version.sha256, StringComparison.OrdinalIgnoreCase);
    }
}
