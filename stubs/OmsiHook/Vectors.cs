// Stand-in for OmsiHook: OMSI 2 cannot run here. OMSI's Direct3D value types.
using System.Numerics;

namespace OmsiHook;

public struct D3DVector
{
    public float x;
    public float y;
    public float z;

    public D3DVector(float x, float y, float z)
    {
        this.x = x;
        this.y = y;
        this.z = z;
    }

    public static implicit operator D3DVector(Vector3 value) => new(value.X, value.Y, value.Z);

    public static implicit operator Vector3(D3DVector value) => new(value.x, value.y, value.z);
}

public struct D3DMatrix
{
    public float _00, _01, _02, _03;
    public float _10, _11, _12, _13;
    public float _20, _21, _22, _23;
    public float _30, _31, _32, _33;

    public static implicit operator Matrix4x4(D3DMatrix m) =>
        new(m._00, m._01, m._02, m._03, m._10, m._11, m._12, m._13, m._20, m._21, m._22, m._23, m._30, m._31, m._32, m._33);
}
