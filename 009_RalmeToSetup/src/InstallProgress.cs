namespace RalmeTo.Setup
{
    /// <summary>
    /// One installation step as reported to IProgress: the percentage done and the step's text in
    /// Czech and English.
    /// </summary>
    internal sealed class InstallProgress
    {
        public InstallProgress(int percent, string czech, string english)
        {
            Percent = percent;
            Czech = czech;
            English = english;
        }

        public int Percent { get; }
        public string Czech { get; }
        public string English { get; }
    }
}
