// Stand-in for OmsiHook: OMSI 2 cannot run here. The seconds of the game clock (float at 0x861770).
namespace OmsiHook;

public partial class OmsiTime
{
    public float Second => Read<float>(Layout.Second - Layout.Hour);
}
