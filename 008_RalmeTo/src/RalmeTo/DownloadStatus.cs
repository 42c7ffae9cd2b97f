/*
 * Lists the four states a download can be in.
 */
namespace Ralmeto
{
    public enum DownloadStatus
    {
        Downloading,
        Completed,
        Failed,
        Cancelled
    }
}
