using System.Text;
using O3DParse;
using O3DParse.Ini;

// Reads a spline part (.sli) or a map tile (.map) and writes it back, to the second file given or
// to the console. Latin-1 keeps every byte of the file as it was.
var encoding = Encoding.GetEncoding(28591);
using var input = new StreamReader(args[0], encoding);
using TextWriter output = args.Length > 1 ? new StreamWriter(args[1], false, encoding) : new StreamWriter(Console.OpenStandardOutput(), encoding);
if (Path.GetExtension(args[0]).Equals(".map", StringComparison.OrdinalIgnoreCase))
{
    OmsiIniSerializer<OmsiMapTile>.Serialize(OmsiIniSerializer<OmsiMapTile>.Deserialize(input), output);
}
else
{
    OmsiIniSerializer<OmsiSpline>.Serialize(OmsiIniSerializer<OmsiSpline>.Deserialize(input), output);
}
