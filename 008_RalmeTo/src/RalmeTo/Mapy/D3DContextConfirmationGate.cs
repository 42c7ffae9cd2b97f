namespace RalmeTo.Mapy;

/// <summary>
/// Requires two correlated readiness observations before treating a D3D device as usable.
/// </summary>
internal sealed class D3DContextConfirmationGate
{
    private readonly object sync = new();
    private int candidateGeneration = -1;
    private int confirmedGeneration = -1;

    /// <summary>
    /// Records one correlated readiness observation and reports whether it confirms
    /// that generation. Two consecutive observations are required.
    /// </summary>
    internal bool Observe(int generation, bool isReady)
    {
        lock (this.sync)
        {
            // Any not-ready observation discards progress, so confirmation restarts with two fresh
            // ready observations.
            if (!isReady)
            {
                this.candidateGeneration = -1;
                this.confirmedGeneration = -1;
                return false;
            }

            // Repeated ready observations of a confirmed generation keep returning true.
            if (this.confirmedGeneration == generation)
            {
                return true;
            }

            // A new generation becomes the candidate. A previously confirmed generation stays
            // confirmed until it is replaced or reset.
            if (this.candidateGeneration != generation)
            {
                this.candidateGeneration = generation;
                return false;
            }

            // This is the second consecutive ready observation for the same generation.
            this.confirmedGeneration = generation;
            return true;
        }
    }

    /// <summary>
    /// Reports whether this generation already cleared the confirmation window.
    /// </summary>
    internal bool IsConfirmed(int generation)
    {
        lock (this.sync)
        {
            return this.confirmedGeneration == generation;
        }
    }

    /// <summary>
    /// Clears all observations.
    /// </summary>
    internal void Reset()
    {
        lock (this.sync)
        {
            this.candidateGeneration = -1;
            this.confirmedGeneration = -1;
        }
    }
}
