namespace O3DParse
{
    // Element types of SimpleMesh; nothing in this library reads or fills their contents.
    public struct O3DVert
    {
    }

    public struct O3DTri
    {
    }

    public struct O3DMaterial
    {
    }
}

// Named by using directives in the Ini files; no type of theirs is used.
namespace O3DParse.Ini.Attributes
{
}

namespace O3DParse.Ini.Parsing
{
}

namespace O3DParse.Interpreter
{
}
