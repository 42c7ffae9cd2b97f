/*
 * Handles description blocks, which run over several lines until a literal [end] line. Deserialize
 * collects those lines into a DescriptionCommand that replaces target. Serialize writes the
 * command key, the stored text and the terminator, so reading the output back gives the same text.
 */
using System.Text;

namespace O3DParse.Ini;

public class OmsiDescriptionSerializer : IOmsiIniCommandCustomSerializer
{
    public void Deserialize(ref object target, Type targetType, string command, IniFileReader reader, ref int lineNumber,
        object? parent = null)
    {
        DescriptionCommand desc = new DescriptionCommand();
        
        Span<char> lineBuffer = stackalloc char[256]; // Chose 256 because it is ~128 byte on the stack
        var sb = new StringBuilder();
        while (true)
        {
            // Going by the checks below, a negative result means end of input, and a result larger
            // than the buffer means the line did not fit.
            int length = reader.ReadLine(lineBuffer);

            // A block with no [end] line throws and reports the lineNumber reached so far.
            if (length < 0)
            {
                throw new OmsiIniSerializationException("Reached the end of the file unexpectedly!", lineNumber: lineNumber);
            }

            // The whole buffer is appended and the loop reads again without advancing lineNumber,
            // so an overlong line adds no newline of its own.
            if (length > lineBuffer.Length)
            {
                sb.Append(lineBuffer);
                continue;
            }
            lineNumber++;

            Span<char> line = lineBuffer.Slice(0, length);

            // Only an exact, case-sensitive match ends the block. A line such as " [end]" or
            // "[END]" is kept as text.
            if (line.SequenceEqual("[end]"))
            {
                break;
            }
            
            // Each kept line gets a terminator, so lines "a" and "b" yield "a" + NewLine + "b" +
            // NewLine.
            sb.Append(line);
            sb.AppendLine();
        }

        desc.description = sb.ToString();

        target = desc;
    }

    public void Serialize(object obj, Type objType, string command, TextWriter writer, object? parent = null)
    {
        DescriptionCommand desc;

        // An object of any other type is skipped silently; not even the command key is written.
        if (obj is DescriptionCommand descrip)
            desc = descrip;
        else
            return;

        writer.WriteLine(command);
        // Write, not WriteLine: text produced by Deserialize already ends with a newline before
        // [end].
        writer.Write(desc.description);
        writer.WriteLine("[end]");
    }
}
