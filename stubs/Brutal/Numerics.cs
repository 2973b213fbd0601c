// Stand-in for the engine's Brutal.Numerics: plain value types (C# structs are sequential); matrices follow System.Numerics (row vectors, v * M).
using System.Numerics;
using System.Runtime.CompilerServices;

namespace Brutal.Numerics;

public struct float2(float x, float y)
{
    public float X = x, Y = y;
    public static float2 operator +(float2 a, float2 b) => new(a.X + b.X, a.Y + b.Y);
    public static float2 operator *(float2 a, float s) => new(a.X * s, a.Y * s);
}

public struct float3(float x, float y, float z)
{
    public float X = x, Y = y, Z = z;
    public static float3 Pack(ref double3 v) => new((float)v.X, (float)v.Y, (float)v.Z);
}

public struct float4(float x, float y, float z, float w)
{
    public float X = x, Y = y, Z = z, W = w;
    public float4(float3 v, float w) : this(v.X, v.Y, v.Z, w) { }
    public static float4 Zero => default;
    public static float4 Transform(float4 v, float4x4 m)
    {
        var r = Vector4.Transform(new Vector4(v.X, v.Y, v.Z, v.W), m.AsMatrix());
        return new(r.X, r.Y, r.Z, r.W);
    }
    public static float4 operator /(float4 a, float s) => new(a.X / s, a.Y / s, a.Z / s, a.W / s);
}

public struct double3(double x, double y, double z)
{
    public double X = x, Y = y, Z = z;
    public readonly double LengthSquared() => X * X + Y * Y + Z * Z;
    public readonly double Length() => Math.Sqrt(LengthSquared());
    public readonly double3 Normalized() => this / Length();
    public static double Dot(double3 a, double3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
    public static double3 Cross(double3 a, double3 b) => new(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
    public static double3 operator +(double3 a, double3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static double3 operator -(double3 a, double3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static double3 operator -(double3 a) => new(-a.X, -a.Y, -a.Z);
    public static double3 operator *(double3 a, double s) => new(a.X * s, a.Y * s, a.Z * s);
    public static double3 operator /(double3 a, double s) => new(a.X / s, a.Y / s, a.Z / s);
}

public struct int4(int x, int y, int z, int w)
{
    public int X = x, Y = y, Z = z, W = w;
}

public struct byte4(byte r, byte g, byte b, byte a) // an RGBA colour, red first
{
    public byte R = r, G = g, B = b, A = a;
}

public struct floatQuat(float x, float y, float z, float w)
{
    public float X = x, Y = y, Z = z, W = w;
    public static floatQuat Pack(ref doubleQuat q, Func<double, float> narrow) => new(narrow(q.X), narrow(q.Y), narrow(q.Z), narrow(q.W));
}

public struct doubleQuat(double x, double y, double z, double w)
{
    public double X = x, Y = y, Z = z, W = w;
}

public struct float4x4
{
    public float M11, M12, M13, M14, M21, M22, M23, M24, M31, M32, M33, M34, M41, M42, M43, M44;
    internal readonly Matrix4x4 AsMatrix() => Unsafe.As<float4x4, Matrix4x4>(ref Unsafe.AsRef(in this));
    static float4x4 From(Matrix4x4 m) => Unsafe.As<Matrix4x4, float4x4>(ref m);
    public static float4x4 Identity => From(Matrix4x4.Identity);
    public static float4x4 CreateScale(float s) => From(Matrix4x4.CreateScale(s));
    public static float4x4 CreateTranslation(float3 t) => From(Matrix4x4.CreateTranslation(t.X, t.Y, t.Z));
    public static float4x4 CreateFromQuaternion(floatQuat q) => From(Matrix4x4.CreateFromQuaternion(new Quaternion(q.X, q.Y, q.Z, q.W)));
    public static bool Invert(float4x4 m, ref float4x4 result)
    {
        bool ok = Matrix4x4.Invert(m.AsMatrix(), out var inverse);
        result = From(inverse);
        return ok;
    }
    public static float4x4 operator *(float4x4 a, float4x4 b) => From(a.AsMatrix() * b.AsMatrix());
}
