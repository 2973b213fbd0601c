// Stand-in for the game's viewports and global shader bindings (KSA): 8 viewport slots, per-slot uniform data, per-frame global descriptor sets.
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Brutal;
using Brutal.Collections;
using Brutal.Numerics;
using Brutal.VulkanApi;
using Brutal.VulkanApi.Abstractions;

namespace KSA
{
    public interface IViewport
    {
        int ShaderSlot { get; }
        bool Visible { get; }
        CameraMode Mode { get; }
        int Width { get; }
        int Height { get; }
        Camera GetCamera();
    }

    public interface IGameViewport : IViewport { }

    public readonly record struct ViewportAllocation(int Id, int ShaderSlot);

    public sealed class GameViewport(ViewportAllocation allocation, Camera camera) : IGameViewport
    {
        public int ShaderSlot { get; } = allocation.ShaderSlot;
        public bool Visible { get; set; }
        public CameraMode Mode { get; }
        public int Width { get; set; } = camera.FramebufferSize.X;
        public int Height { get; set; } = camera.FramebufferSize.Y;
        public Camera GetCamera() => camera;
    }

    public static class ViewportEx
    {
        public static bool IsMain(IViewport viewport) => ReferenceEquals(viewport, Program.MainViewport);
    }

    public static class ViewportRegistry
    {
        private static bool _allocationSealed;
        private static IViewport[] _views = [];
        private static int _nextViewportId = 1;
        public static FreeListIndexPool ShaderIndexPool = new(8);
        public static IViewport[] DisposalBuffer = new IViewport[8];
        public static IViewport[] Views => _views;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static ViewportAllocation Allocate()
        {
            if (_allocationSealed) throw new InvalidOperationException("viewport allocation is sealed");
            return new(_nextViewportId++, ShaderIndexPool.Allocate());
        }

        public static void Register(IViewport view) => _views = [.. _views, view];

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SealAllocation() => _allocationSealed = true;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct UboCameraData
    {
        public float4x4 ViewProjection, View, Projection, InverseView, InverseProjection;
        public float4 CameraPosition;
        public float NearPlane, FarPlane, AspectRatio;
        public int ScreenWidth, ScreenHeight;
        public float PbrExposure, Time, SimSpeed;
        public int Frame, SdfResolution;
        public float DeltaTime;
        public int Pad0;
        public float4x4 GalacticPlane;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct UboLightingData
    {
        public float4 SunPositionRadius, SunColor, OcclusionColor, PlanetPosition, PlanetColor;
        public float3 NearestCelestialColor;
        public float SunRadius;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct CelestialBody(float3 position, float radius)
    {
        public float3 Position = position;
        public float Radius = radius;
    }

    [InlineArray(24)]
    public struct CelestialBodies { private CelestialBody _body; }

    [StructLayout(LayoutKind.Sequential)]
    public struct UboCelestialData
    {
        public CelestialBodies Bodies;
        public int BodyCount;
        public int Pad0, Pad1, Pad2;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct UboVesselData { public float4 PositionEgo, VelocityEcl; }

    [StructLayout(LayoutKind.Sequential)]
    public struct UboGlobalConstants { public int MaxViewports, FramesInFlight, Pad0, Pad1; }

    // Sets are laid out [slot * _frameCount + frame]; the uniform data lives in Program's per-slot arrays.
    public static class GlobalShaderBindings
    {
        internal static int _currentFrame;
        private static int _frameCount;
        private static VkDescriptorSet[] _descriptorSets = [];
        private static readonly float[] _sunTransmittance = new float[8 * 4];
        public static DescriptorSetLayoutEx? DescriptorSetLayout { get; private set; }
        public static BufferEx? SunTransmittanceBuffer { get; private set; }
        public static UboGlobalConstants Constants { get; private set; }


        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Initialize(Core.Renderer renderer, int frameCount)
        {
            _frameCount = frameCount;
            Constants = new UboGlobalConstants { MaxViewports = 8, FramesInFlight = frameCount };
            SunTransmittanceBuffer = renderer.Allocator.CreateBuffer(new BufferEx.CreateInfo
            {
                Name = "SunTransmittance", BufferUsage = VkBufferUsageFlags.StorageBuffer, BufferSize = ByteSize.Of<float>(_sunTransmittance.Length * frameCount)
            });
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void CreateDescriptors(Core.Renderer renderer, VkShaderStageFlags stages)
        {
            DescriptorSetLayout = renderer.Device.CreateDescriptorSetLayout(new DescriptorSetLayoutEx.CreateInfo
            {
                Bindings =
                [
                    new() { Binding = 0, DescriptorType = VkDescriptorType.UniformBuffer, DescriptorCount = 1, StageFlags = stages },
                    new() { Binding = 1, DescriptorType = VkDescriptorType.UniformBuffer, DescriptorCount = 1, StageFlags = stages },
                    new() { Binding = 2, DescriptorType = VkDescriptorType.StorageBuffer, DescriptorCount = 1, StageFlags = stages },
                ]
            });
            var pool = renderer.Device.CreateDescriptorPool(new DescriptorPoolEx.CreateInfo { MaxSets = 8 * _frameCount });
            _descriptorSets = new VkDescriptorSet[8 * _frameCount];
            for (int i = 0; i < _descriptorSets.Length; i++) _descriptorSets[i] = renderer.Device.AllocateDescriptorSet(pool, DescriptorSetLayout);
        }

        public static VkDescriptorSet DescriptorSet(int viewportIndex) => _descriptorSets[viewportIndex * _frameCount + _currentFrame];

        public static UboCameraData CameraData(int slot) => Program._cameraData[slot];
        public static UboLightingData LightingData(int slot) => Program._lightingData[slot];
        public static UboCelestialData CelestialData(int slot) => Program._celestialData[slot];
        public static UboVesselData VesselData(int slot) => Program._vesselData[slot];
        public static Span<float> SunTransmittance(int viewportIndex) => _sunTransmittance.AsSpan(viewportIndex * 4, 4);

        private static ByteSize SunTransmittanceOffset(int viewportIndex, int frameIndex) => ByteSize.Of<float>(4 * (frameIndex * 8 + viewportIndex));
    }
}
