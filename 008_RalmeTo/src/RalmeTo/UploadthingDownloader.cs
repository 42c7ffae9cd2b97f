/*
 * Downloads the file of one ProductVersion to a local path. Public versions build their URL from
 * the file id. Other versions first ask the update server for a signed URL, sending the session
 * token. The body is streamed in 64 KB chunks while DownloadProgressInfo reports flow through the
 * optional IProgress. Within one download, a run reports Downloading a number of times (throttled)
 * and then Completed. Alternatively it reports Failed or Cancelled once, and Downloader returns
 * false.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using static Ralmeto.Updater;
using Newtonsoft.Json;
using System.Security.Authentication;


namespace Ralmeto
{
    /// <summary>
    /// TotalBytes is -1 in Downloading and Completed reports when the server sent no
    /// Content-Length. Failure and cancel reports carry 0 for both byte counts.
    /// </summary>
    public class DownloadProgressInfo
    {
        public DownloadStatus Status { get; set; }
        public long TotalBytes { get; set; }
        public long BytesDownloaded { get; set; }
        public Exception? Exception { get; set; }
    }
    /// <summary>
    /// Shape of the GenerateSignedUrl JSON reply; only the signedUrl property is read.
    /// </summary>
    public class signedUrlD
    {
        public string signedUrl { get; set; }
    }
    internal class UploadthingDownloader
    {
        private readonly IProgress<DownloadProgressInfo>? _progress;
        string _destinationPath = "";
        ProductVersion _version = null;
        /// <summary>
        /// Each downloader owns its own RequestsHandler, so each instance creates a separate
        /// RestClient.
        /// </summary>
        RequestsHandler _requestHandler = new RequestsHandler(serverUrl: "https://updates.example:84/api/");

        public UploadthingDownloader(ProductVersion version, string destinationPath, IProgress<DownloadProgressInfo>? progress = null)
        {
            _version = version;
            _destinationPath = destinationPath;
            _progress = progress;
        }

        public async Task<string?> GetSignedUrl()
        {

            // GET GenerateSignedUrl/{id} with an Authorization header of the form "Token "
            // followed by the session token.
            var rp = await _requestHandler.getRestData($"GenerateSignedUrl/{_version.id}", headers: new Dictionary<string, string> { { "Authorization", "Token " + UserSession.Token } });
            if (rp.StatusCode == HttpStatusCode.OK && rp.Content != null)
            {
                // A reply without a signedUrl property deserializes to an object whose signedUrl
                // is null, so the method also returns null in that case.
                signedUrlD? signedUrlData = JsonConvert.DeserializeObject<signedUrlD>(rp.Content!);
                Debug.WriteLine($"signedResponse:{signedUrlData}, {rp.Content}");
                if (signedUrlData != null)
                {
                    return signedUrlData.signedUrl;
                }
                return null;
            }
            else
            {
                // Any non-200 status or empty body shows an error box before returning null.
                // Downloader then reports Failed as well.
                MessageBox.Show($"Server vrátil neočekávanou odpověď (status: {rp.StatusCode})", "Chyba", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return null;
            }
        }

        /// <summary>
        /// Příprava a stažení přímo z Uploadthingu (s UploadthingId).
        /// </summary>

        public async Task<bool> Downloader()
        {
            string url;

            // The is_public flag decides whether the signed-URL request to the server is needed at
            // all.
            if (_version.is_public)
            {
                url = ServerDefs.Resolve("https://APP_ID.ufs.sh/f/" + _version.uploadthing_file_id);
            }
            else
            {
                string? respUrl = await GetSignedUrl();
                if (respUrl != null)
                {
                    url = respUrl;
                }
                else
                {
                    // The Exception is null here, unlike the catch block below, so listeners can
                    // tell "no URL obtained" apart from a transfer error.
                    _progress?.Report(new DownloadProgressInfo
                    {
                        Status = DownloadStatus.Failed,
                        TotalBytes = 0,
                        BytesDownloaded = 0,
                        Exception = null
                    });
                    Debug.WriteLine($"u dont have rights {_version.product_name} {_version.id}");
                    return false;
                }
            }
           

            // HTTP klient pro stahování
            try
            {
                // Spustíme download v background threadu (aby UI zůstalo odezvé)
                await Task.Run(async () =>
                {
                    using var client = new HttpClient();

                    // Načteme stream z url
                    Debug.WriteLine("requested url: " + url + " ");
                    // ResponseHeadersRead returns as soon as the headers arrive. The body is then
                    // read from the stream instead of being buffered in memory first.
                    using var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
                    Debug.WriteLine(response.Headers.ToString() + "headery");
                    // A non-success status throws HttpRequestException, which lands in the general
                    // catch and is reported as Failed with that exception.
                    response.EnsureSuccessStatusCode();
                    Debug.WriteLine("status" + response.StatusCode.ToString());
                    // ContentLength is null when the server omits the header; it is passed on as
                    // -1 to mean "unknown total".
                    long? totalBytes = response.Content.Headers.ContentLength;

                    using var contentStream = await response.Content.ReadAsStreamAsync();
                    // FileMode.Create truncates an existing file. If the download fails partway, a
                    // partial file remains at the path.
                    using var fileStream = new FileStream(
                        _destinationPath,
                        FileMode.Create,  // pokud existuje, přepíše
                        FileAccess.Write,
                        FileShare.None,
                        bufferSize: 65536, // 64 KB buffer, můžeš zvětšit/zmenšit
                        useAsync: true
                    );

                    await CopyToAsyncWithProgress(contentStream, fileStream, totalBytes ?? -1);
                });

                // True only after the whole stream has been copied and the Completed report has
                // been sent.
                return true;
            }
            catch (OperationCanceledException)
            {
                // Pokud používáš CancellationToken, je možné zachytit zrušení
                _progress?.Report(new DownloadProgressInfo
                {
                    Status = DownloadStatus.Cancelled,
                    TotalBytes = 0,
                    BytesDownloaded = 0,
                    Exception = null
                });
                // HttpClient timeouts surface as TaskCanceledException, an
                // OperationCanceledException, so a timed-out download is reported as Cancelled
                // rather than Failed.
                return false;
            }
            catch (Exception ex)
            {
                _progress?.Report(new DownloadProgressInfo
                {
                    Status = DownloadStatus.Failed,
                    TotalBytes = 0,
                    BytesDownloaded = 0,
                    Exception = ex
                });
                return false;
            }
        }

        /// <summary>
        /// Pomocná metoda na kopírování streamu s vlastním výpočtem progresu a oznamováním.
        /// </summary>
        private async Task CopyToAsyncWithProgress(Stream source, Stream destination, long totalBytes)
        {
            byte[] buffer = new byte[65536]; // 64 KB
            long totalBytesRead = 0;
            DateTime lastUpdate = DateTime.Now; // pro omezení frekvence

            int bytesRead;
            // ReadAsync returns 0 only at end of stream, which ends the loop. A short read simply
            // writes fewer bytes.
            while ((bytesRead = await source.ReadAsync(buffer, 0, buffer.Length)) > 0)
            {
                await destination.WriteAsync(buffer, 0, bytesRead);
                totalBytesRead += bytesRead;

                // Pokud chceš report zasílat max 10x za vteřinu (100ms), poté:
                if ((DateTime.Now - lastUpdate).TotalMilliseconds >= 100)
                {
                    // Reports are sent at most once per 100 ms. For example, a chunk finishing 40
                    // ms after the last report is written silently, and its bytes show up in the
                    // next total. After the loop, Completed is always sent, even if no Downloading
                    // report was sent.
                    _progress?.Report(new DownloadProgressInfo
                    {
                        Status = DownloadStatus.Downloading,
                        TotalBytes = totalBytes,
                        BytesDownloaded = totalBytesRead,
                        Exception = null
                    });
                    // The timestamp resets only when a report is actually sent.
                    lastUpdate = DateTime.Now;
                }
            }

            // Po dokončení streamu pošleme finální info
            _progress?.Report(new DownloadProgressInfo
            {
                Status = DownloadStatus.Completed,
                TotalBytes = totalBytes,
                BytesDownloaded = totalBytesRead,
                Exception = null
            });
        }
    }
}
