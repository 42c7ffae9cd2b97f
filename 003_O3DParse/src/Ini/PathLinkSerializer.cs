namespace O3DParse.Ini;

/// <summary>
/// Reads and writes [pathlink] and [pathlink_oneway]: the two path point indices. No inline
/// parameter is read, so stepSound and roomHeight take the values PathLinkCommand gives for an
/// undefined one.
/// </summary>
public class PathLinkSerializer : IOmsiIniCommandCustomSerializer
{
    public void Deserialize(ref object target, Type targetType, string command, IniFileReader reader, ref int lineNumber, object parent)
    {
        var link = (PathLinkCommand)target;
        link.a = IOmsiIniCommandCustomSerializer.ReadInt(reader, ref lineNumber);
        link.b = IOmsiIniCommandCustomSerializer.ReadInt(reader, ref lineNumber);
        link.stepSound = 2;
        link.roomHeight = 2.5f;
    }

    public void Serialize(object obj, Type objType, string commandName, TextWriter writer, object parent)
    {
        var link = (PathLinkCommand)obj;
        writer.WriteLine(commandName);
        writer.WriteLine(link.a);
        writer.WriteLine(link.b);
    }
}
