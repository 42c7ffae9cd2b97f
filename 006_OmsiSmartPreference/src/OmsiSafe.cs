// Guarded reads of OMSI objects, shared by 004 and 006: both projects compile this file and import
// it with a static using, so the calls stand unqualified in their Program classes.
internal static class OmsiSafe
{
    /// <summary>Runs <paramref name="read"/> and gives <paramref name="fallback"/> when it throws.</summary>
    public static T SafeRead<T>(Func<T> read, T fallback)
    {
        try
        {
            return read();
        }
        catch
        {
            return fallback;
        }
    }

    /// <summary>Never null: an empty array when the read throws or gives null.</summary>
    public static T[] SafeReadArray<T>(Func<T[]?> read) => SafeRead(read, null) ?? [];

    /// <summary>The first value that is not empty or blank, else "".</summary>
    public static string FirstNonEmpty(params string?[] values) =>
        values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? "";
}
