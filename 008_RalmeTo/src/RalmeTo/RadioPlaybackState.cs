/*
 * Bundles one immutable radio playback snapshot, compared by value as a record.
 */
namespace RalmeTo
{
    internal sealed record RadioPlaybackState(int Channel, string Station, bool IsPlaying, float Volume, string Status);
}
