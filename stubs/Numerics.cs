// Stand-in for the engine's Brutal.Numerics vector types: plain value types with the members the mod calls.
namespace Brutal.Numerics;

public struct float4
{
    public float X, Y, Z, W;
    public float4(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }
}
