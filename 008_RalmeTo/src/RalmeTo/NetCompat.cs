namespace System.Text;

/// <summary>
/// .NET Framework 4.8 has no System.Text.Rune: the panel fonts need a string's code points
/// (surrogate pairs joined) and whether one is ASCII.
/// </summary>
internal readonly struct Rune
{
    public Rune(int value) => Value = value;

    public int Value { get; }

    public bool IsAscii => (uint)Value < 128;
}

internal static class RuneStringExtensions
{
    public static IEnumerable<Rune> EnumerateRunes(this string text)
    {
        for (var i = 0; i < text.Length; i++)
        {
            if (char.IsHighSurrogate(text[i]) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]))
            {
                yield return new Rune(char.ConvertToUtf32(text[i], text[i + 1]));
                i++;
            }
            else
            {
                yield return new Rune(text[i]);
            }
        }
    }
}
