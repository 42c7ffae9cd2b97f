// Stand-in for OmsiHook: OMSI 2 cannot run here. The loaded map's friendly name and its short names
// in English and German, from the state file's "map": {"friendlyName", "englishShortName",
// "germanShortName"}.
namespace OmsiHook;

public partial class OmsiHook
{
    public string ReadEnglishMapShortName() => Globals.Map.ShortName(Layout.MapEnglishShortName);

    public string ReadGermanMapShortName() => Globals.Map.ShortName(Layout.MapGermanShortName);
}

public partial class OmsiMap
{
    public string FriendlyName => Memory.ReadString(Read<int>(Layout.MapFriendlyName));

    internal string ShortName(int offset) => Memory.ReadString(Read<int>(offset));
}
