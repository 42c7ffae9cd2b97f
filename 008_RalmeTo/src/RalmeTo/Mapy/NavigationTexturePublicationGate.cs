/*
 * Tracks one texture generation through prepare, upload and publish: Prepare starts a generation,
 * ConfirmUpload marks it uploaded only while it is still the prepared one, and CanPublish needs
 * both to match, so a late confirmation for an older generation is refused.
 */
namespace RalmeTo.Mapy
{
    internal sealed class NavigationTexturePublicationGate
    {
        private readonly object sync = new object();
        private int preparedGeneration = -1;
        private int uploadedGeneration = -1;

        internal void Prepare(int generation)
        {
            lock (sync)
            {
                preparedGeneration = generation;
                // Cleared so an upload confirmed for the previous generation can't count for the
                // new one.
                uploadedGeneration = -1;
            }
        }

        internal bool ConfirmUpload(int generation)
        {
            lock (sync)
            {
                if (preparedGeneration != generation)
                {
                    return false;
                }

                uploadedGeneration = generation;
                return true;
            }
        }

        internal bool CanPublish(int generation)
        {
            lock (sync)
            {
                return preparedGeneration == generation && uploadedGeneration == generation;
            }
        }

        internal void Invalidate()
        {
            lock (sync)
            {
                preparedGeneration = -1;
                uploadedGeneration = -1;
            }
        }
    }
}
