/*
 * Flag values choosing which serialization directions to skip.
 */
namespace O3DParse;

[Flags]
public enum SkipSerialization
{
    None = 0,
    Serialization = 1,
    Deserialization = 2,
    /// <summary>
    /// Both equals Serialization | Deserialization (1 | 2).
    /// </summary>
    Both = 3
}
