// Stand-in for the game's solar system (KSA): bodies, vehicles and cameras as plain objects whose state the host sets.
using System.Runtime.CompilerServices;
using Brutal.Numerics;

namespace KSA
{
    public interface IPosition { double3 GetPositionEcl(); }
    public interface IVelocity { double3 GetVelocityEcl(); }
    public interface IOrbiter : IPosition, IVelocity { string Id { get; } double MeanRadius { get; } }

    public class Astronomical : IPosition, IVelocity
    {
        public double3 Position, Velocity;
        public string Id { get; set; } = "";
        public double MeanRadius { get; set; }
        public Astronomical? Parent { get; }
        public double3 GetPositionEcl() => Position;
        public double3 GetVelocityEcl() => Velocity;
    }

    public class Celestial : Astronomical { }

    public sealed class RingsReference { public double3 Normal = new(0, 0, 1); }
    public sealed class BodyTemplate { public RingsReference? RingsReference { get; } }

    public class StaticCelestial : Celestial, IOrbiter
    {
        private DistantSphereRenderer _distantRenderer = new();
        public bool[] RenderSphereThisFrame = new bool[8];
        public BodyTemplate BodyTemplate { get; } = new();
        public doubleQuat GetCcf2Cce() => new(0, 0, 0, 1);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RenderSphere(IViewport viewport, Brutal.VulkanApi.CommandBuffer commandBuffer, int frameIndex)
        {
            if (RenderSphereThisFrame[viewport.ShaderSlot])
                _distantRenderer.Draw(commandBuffer, viewport, this, frameIndex);
        }
    }

    public class AtmosphericBody : StaticCelestial { }
    public class StellarBody : Celestial { }

    public readonly record struct NavBallFrame(string Name) { public string ToPlayerString() => Name; }
    public sealed class NavBallData { public NavBallFrame Frame { get; } = new("Orbit"); }
    public sealed class NavBallMarkerData { public bool VelocityValid { get; } public double3 VelocityDirHelm { get; } }

    public class Vehicle : Astronomical, IOrbiter
    {
        public bool IsDisposed { get; }
        public Vehicle? BubbleLeader { get; set; }
        public NavBallData NavBallData { get; } = new();
        public NavBallMarkerData NavBallMarkerData { get; } = new();
        public doubleQuat GetHelm2Cce() => new(0, 0, 0, 1);
    }

    public sealed class CelestialSystem { public List<Astronomical> All { get; } = new(); }

    public static class Universe
    {
        public static CelestialSystem? CurrentSystem { get; set; }
        public static StellarBody? WorldSun { get; set; }
    }

    public enum CameraMode { Flight, Map }

    public class Transform3D { public double3 PositionEcl { get; set; } }

    // Orientation maps view space (-Z forward, +Y up) to the ecliptic frame.
    public class Camera : Transform3D
    {
        public object? Following { get; set; }
        public Celestial? NearbyCelestial { get; set; }
        public doubleQuat Rotation = new(0, 0, 0, 1);
        public bool Orthographic { get; }
        public (int X, int Y) FramebufferSize { get; set; } = (1920, 1080);
        public float VerticalFov { get; } = 1.0471976f;
        public float NearPlane { get; } = 0.1f;
        public float FarPlane { get; } = 1e12f;

        // The nearby body counts (native close-range rendering, not its distant sphere) only below one radius of altitude.
        public Celestial? GetEffectiveNearbyCelestial()
            => NearbyCelestial is { } body && (body.Position - PositionEcl).Length() < 2 * body.MeanRadius ? body : null;
        public double3 GetForwardEcl() => Double3Ex.Transform(new double3(0, 0, -1), Rotation);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public double3 GetPositionEgo(IPosition astronomical) => astronomical.GetPositionEcl() - PositionEcl;

        public double GetObjectDiameterPixels(double diameter, double distance)
            => diameter / distance * FramebufferSize.Y / (2 * Math.Tan(VerticalFov / 2));

        public static doubleQuat LookAtRotation(double3 forward, double3 up)
        {
            double3 z = -forward.Normalized(), x = double3.Cross(up, z).Normalized(), y = double3.Cross(z, x);
            double trace = x.X + y.Y + z.Z;
            if (trace > 0)
            {
                double s = Math.Sqrt(trace + 1) * 2;
                return new((y.Z - z.Y) / s, (z.X - x.Z) / s, (x.Y - y.X) / s, s / 4);
            }
            if (x.X > y.Y && x.X > z.Z)
            {
                double s = Math.Sqrt(1 + x.X - y.Y - z.Z) * 2;
                return new(s / 4, (x.Y + y.X) / s, (z.X + x.Z) / s, (y.Z - z.Y) / s);
            }
            if (y.Y > z.Z)
            {
                double s = Math.Sqrt(1 + y.Y - x.X - z.Z) * 2;
                return new((x.Y + y.X) / s, s / 4, (y.Z + z.Y) / s, (z.X - x.Z) / s);
            }
            double t = Math.Sqrt(1 + z.Z - x.X - y.Y) * 2;
            return new((z.X + x.Z) / t, (y.Z + z.Y) / t, t / 4, (x.Y - y.X) / t);
        }
    }

    public static class QuaternionEx
    {
        public static doubleQuat Inverse(doubleQuat q)
        {
            double n = q.X * q.X + q.Y * q.Y + q.Z * q.Z + q.W * q.W;
            return new(-q.X / n, -q.Y / n, -q.Z / n, q.W / n);
        }
    }

    public static class Double3Ex
    {
        public static double3 Transform(double3 v, doubleQuat q)
        {
            var u = new double3(q.X, q.Y, q.Z);
            var t = double3.Cross(u, v) * 2;
            return v + t * q.W + double3.Cross(u, t);
        }
    }
}

namespace KSA.Rendering.Rings.Rendering
{
    public static class PlanetaryRingsRenderer
    {
        public static double3 ComputeRingNormal(RingsReference rings, StaticCelestial body)
            => Double3Ex.Transform(rings.Normal, body.GetCcf2Cce());
    }
}
