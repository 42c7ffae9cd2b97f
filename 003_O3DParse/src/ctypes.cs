/*
 * Declares O3D option flags and a mesh container holding vertex, triangle and material arrays.
 */
using System.Numerics;

namespace O3DParse;

[Flags]
public enum O3DExtendedOptions : byte
{
    NONE = 0,
    LONG_TRIANGLE_INDICES = 1,
    ALT_ENCRYPTION_SEED = 2
}

public struct SimpleMesh
{
    public O3DVert[] vertices;
    public O3DTri[] triangles;
    public O3DMaterial[] materials;
}
