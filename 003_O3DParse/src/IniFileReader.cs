namespace O3DParse;

/// <summary>
/// Hands out the lines of an ini file. ReadLine copies the next line into the buffer and returns
/// its length, or -1 at the end of the file. A line longer than the buffer fills it and returns
/// the whole remaining length; the rest of that line comes with the next call. Peek does the same
/// without moving on.
/// </summary>
public class IniFileReader
{
    private readonly TextReader reader;
    private string? line;
    private int offset;

    public IniFileReader(TextReader reader)
    {
        this.reader = reader;
    }

    public int ReadLine(Span<char> destination)
    {
        int length = Peek(destination);
        if (length > destination.Length)
        {
            offset += destination.Length;
        }
        else
        {
            line = null;
            offset = 0;
        }
        return length;
    }

    public int Peek(Span<char> destination)
    {
        line ??= reader.ReadLine();
        if (line is null)
        {
            return -1;
        }
        ReadOnlySpan<char> rest = line.AsSpan(offset);
        rest.Slice(0, Math.Min(rest.Length, destination.Length)).CopyTo(destination);
        return rest.Length;
    }
}
