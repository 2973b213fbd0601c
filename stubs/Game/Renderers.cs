// Stand-in for the game's renderers (KSA, KSA.Rendering.Sun, KSA.Rendering.Lighting): each records its commands as plain calls in the shapes the mod reads.
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Brutal;
using Brutal.Numerics;
using Brutal.VulkanApi;
using Brutal.VulkanApi.Abstractions;
using KSA.Rendering;
using KSA.Rendering.Lighting;
using RenderCore.Mesh;
using RenderCore.Systems;

namespace KSA
{
    [StructLayout(LayoutKind.Sequential)]
    public struct InstanceData { public float4 data; public float4x4 model; }

    public static class MeshRenderTechnique
    {
        [StructLayout(LayoutKind.Sequential)]
        public struct Ubo { public float4x4 view, proj; public float time, exposure, pad0, pad1; }
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct DistantSphereData { public float4x4 WorldMatrix; public float EmissiveStrength; public float Pad0, Pad1, Pad2; }

    [StructLayout(LayoutKind.Sequential)]
    public struct DistantSphereMaterialData
    {
        public int DiffuseTextureId, NormalTextureId, HeightTextureId, SamplerClampId, ScatteringTextureId, SurgeTextureId, RingTextureId, UseRingShadows;
        public float MinHeight, MaxHeight, MeanDiffuseLuminosity, Pad0;
        public float3 RingNormal;
        public float Pad1;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct SunFlareData
    {
        public float2 ScreenspaceSunPosition;
        public float ScreenspaceSunRadius, ScreenspaceGlowRadius, SunDot, SunDepth, SunGlowRadiusMultiplier, InnerGlowRadiusScalar;
        public float3 SunColor;
        public float AspectRatio;
        public int ScreenWidth, ScreenHeight, ShowFlare;
        public float FlareIntensity;
        public int lensOrbFlags;
        public float GhostOrbMultiplier, BentOrbMultiplier, AllFlareColorScalar, OrbSizeModifier, Pad0, Pad1, Pad2;
    }

    // Mesh instances queued during the frame and recorded when the frame flushes them.
    public static class MeshBuckets
    {
        private static readonly List<(SimpleVkMesh Mesh, ViewHandle View, InstanceData Instance)> s_queue = new();
        public static void DrawMeshInstanceAllPasses(SimpleVkMesh mesh, ViewHandle view, InstanceData instance) => s_queue.Add((mesh, view, instance));

        public static void Flush(CommandBuffer commandBuffer)
        {
            foreach (var (mesh, view, instance) in s_queue)
            {
                commandBuffer.Record("MeshInstance", mesh.Name, view, instance);
                mesh.BindIndices(commandBuffer);
                commandBuffer.DrawIndexed(mesh.IndexCount);
            }
            s_queue.Clear();
        }
    }

    public sealed class DeviceVector
    {
        public List<InstanceData> Items { get; } = new();
        public void Add(InstanceData item) => Items.Add(item);
        public void Clear() => Items.Clear();
    }

    // Bodies too small for a sphere become sprites; larger ones get RenderSphereThisFrame for the viewport's slot.
    public static class StaticCelestialDistanceRendering
    {
        private static readonly DeviceVector s_sprites = new();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void UpdateRenderData(IViewport viewport, int frameIndex)
        {
            Camera camera = viewport.GetCamera();
            s_sprites.Clear();
            AppendStars(s_sprites, camera);
            int slot = viewport.ShaderSlot;
            foreach (Astronomical body in Universe.CurrentSystem!.All)
            {
                StaticCelestial? sphere = body as StaticCelestial;
                if (sphere != null) sphere.RenderSphereThisFrame[slot] = false;
                IOrbiter? orbiter = body as IOrbiter;
                if (orbiter == null) continue;
                double3 ego = camera.GetPositionEgo(orbiter);
                float blend = SpriteSphereBlend(camera.GetObjectDiameterPixels(2 * orbiter.MeanRadius * GetApparentSizeScale(orbiter), ego.Length()));
                if (sphere != null && blend > 0) sphere.RenderSphereThisFrame[slot] = true;
                if (blend < 1) s_sprites.Add(new InstanceData { data = new float4(1, 1, 1, 1 - blend), model = float4x4.CreateTranslation(float3.Pack(ref ego)) });
            }
        }

        private static void AppendStars(DeviceVector sprites, Camera camera)
        {
            foreach (var star in Universe.CurrentSystem!.All.OfType<StellarBody>())
            {
                double3 ego = camera.GetPositionEgo(star);
                sprites.Add(new InstanceData { data = new float4(1, 1, 1, 1), model = float4x4.CreateTranslation(float3.Pack(ref ego)) });
            }
        }

        public static double GetApparentSizeScale(IOrbiter orbiter) => 1.0;
        public static float SpriteSphereBlend(double pixels) => (float)Math.Clamp((pixels - 6) / 6, 0, 1);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Run(CommandBuffer commandBuffer, IViewport viewport, int frameIndex)
        {
            commandBuffer.Record("DistantSprites", GlobalShaderBindings.DescriptorSet(viewport.ShaderSlot), s_sprites.Items.ToArray());
            commandBuffer.Draw(6, s_sprites.Items.Count);
        }
    }

    public sealed class DistantSphereRenderer
    {
        public static ByteSize MaterialStride => ByteSize.Of(256);

        private DistantSphereMaterialData _material = new()
        {
            HeightTextureId = -1, SamplerClampId = 0, ScatteringTextureId = 1, SurgeTextureId = 2, RingTextureId = -1, MeanDiffuseLuminosity = 0.3f
        };

        public void Draw(CommandBuffer commandBuffer, IViewport viewport, StaticCelestial body, int frameIndex)
        {
            double3 ego = viewport.GetCamera().GetPositionEgo(body);
            var rotation = body.GetCcf2Cce();
            var data = new DistantSphereData
            {
                WorldMatrix = float4x4.CreateScale((float)body.MeanRadius) * float4x4.CreateFromQuaternion(floatQuat.Pack(ref rotation, v => (float)v))
                    * float4x4.CreateTranslation(float3.Pack(ref ego))
            };
            commandBuffer.Record("DistantSphere", body.Id, GlobalShaderBindings.DescriptorSet(viewport.ShaderSlot), _material);
            commandBuffer.PushConstants(default, VkShaderStageFlags.Vertex | VkShaderStageFlags.Fragment, ByteSize.Zero, data);
            commandBuffer.DrawIndexed(ModLibrary.Get<MeshReference>("Sphere").DeviceMesh.IndexCount);
        }
    }

    public static class PrePassRenderer
    {
        public static void CopyDepthImageToSrc(CommandBuffer commandBuffer, RenderTarget target) => commandBuffer.Record(nameof(CopyDepthImageToSrc), target.DepthImage?.ImageView);
    }

    public static class OverallBloomRenderer
    {
        public static void Render(CommandBuffer commandBuffer, RenderTarget target) => commandBuffer.Record("OverallBloom", target.ColorImage?.ImageView);
    }

    internal static class VesselPass
    {
        internal static void Color(CommandBuffer commandBuffer, string pass, VkDescriptorSet globalSet, CascadedShadowSystem shadows)
            => commandBuffer.Record(pass, globalSet, shadows.ShadowMapSet);
        internal static void Depth(CommandBuffer commandBuffer, string pass, CascadedShadowSystem shadows, int cascade)
            => commandBuffer.Record(pass, shadows.ShadowMapSet, cascade);
    }

    public static class GenericMeshRenderer
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void WriteCommands(CommandBuffer commandBuffer, IViewport viewport, int frameIndex)
            => VesselPass.Color(commandBuffer, "GenericMesh", GlobalShaderBindings.DescriptorSet(viewport.ShaderSlot), Program.GetCSMSystem());
    }

    public static class PartModelRenderer
    {
        public static class ColorData
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static void WriteCommands(CommandBuffer commandBuffer, IViewport viewport, int frameIndex)
                => VesselPass.Color(commandBuffer, "PartModelColor", GlobalShaderBindings.DescriptorSet(viewport.ShaderSlot), Program.GetCSMSystem());
        }

        public static class DepthData
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static void AddCommandsCSM(CommandBuffer commandBuffer, IViewport viewport, int frameIndex, int cascade)
                => VesselPass.Depth(commandBuffer, "PartModelDepth", Program.GetCSMSystem(), cascade);
        }
    }

    public static class PartModelGlass
    {
        public static class Shared
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static void WriteCommandsColor(CommandBuffer commandBuffer, IViewport viewport, int frameIndex)
                => VesselPass.Color(commandBuffer, "PartModelGlass", GlobalShaderBindings.DescriptorSet(viewport.ShaderSlot), Program.GetCSMSystem());
        }
    }

    public static class SplineRenderer
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void WriteCommands(CommandBuffer commandBuffer, IViewport viewport, int frameIndex)
            => VesselPass.Color(commandBuffer, "SplineColor", GlobalShaderBindings.DescriptorSet(viewport.ShaderSlot), Program.GetCSMSystem());

        public static class DepthData
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static void AddCommandsCSM(CommandBuffer commandBuffer, IViewport viewport, int frameIndex, int cascade)
                => VesselPass.Depth(commandBuffer, "SplineDepth", Program.GetCSMSystem(), cascade);
        }
    }

    public sealed class PlanetTransparenciesRenderer
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateRingMeshes(CommandBuffer inCommandBuffer, IViewport inViewport, int frameIndex)
            => inCommandBuffer.Record(nameof(UpdateRingMeshes), inViewport.ShaderSlot, frameIndex);
    }

    // The media passes work from the camera's position relative to the planet they draw.
    public sealed class OceanRenderer
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Render(CommandBuffer commandBuffer, IViewport viewport, AtmosphericBody planet)
            => commandBuffer.Record("Ocean", planet.Id, viewport.GetCamera().PositionEcl - planet.GetPositionEcl());
    }

    public sealed class AtmosphereRenderer
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RenderWithCompute(CommandBuffer commandBuffer, IViewport viewport, AtmosphericBody planet)
            => commandBuffer.Record("Atmosphere", planet.Id, viewport.GetCamera().PositionEcl - planet.GetPositionEcl());
    }

    public sealed class CloudRenderer
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateShadowVolume(CommandBuffer commandBuffer, IViewport viewport, AtmosphericBody planet)
            => commandBuffer.Record("CloudShadowVolume", planet.Id, viewport.GetCamera().PositionEcl - planet.GetPositionEcl());

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RenderWithCompute(CommandBuffer commandBuffer, IViewport viewport, AtmosphericBody planet)
            => commandBuffer.Record("Clouds", planet.Id, viewport.GetCamera().PositionEcl - planet.GetPositionEcl());

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RenderVolumetricTrailsOnly(CommandBuffer commandBuffer, IViewport viewport, AtmosphericBody planet)
            => commandBuffer.Record("CloudTrails", planet.Id, viewport.GetCamera().PositionEcl - planet.GetPositionEcl());
    }

    public sealed class PlanetRenderer
    {
        public CelestialTextureStreamer TextureStreamer { get; } = new();
        public Dictionary<Celestial, int> CelestialIndices { get; } = new();
    }

    public sealed class MilkyWayRenderer
    {
        private readonly DescriptorSetLayoutEx _textureSetLayout;
        private readonly VkDescriptorSet _textureSet;

        public MilkyWayRenderer(Core.Renderer renderer) => (_textureSetLayout, _textureSet) = SamplerSet.Create(renderer, 1, VkShaderStageFlags.Fragment);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RenderMilkyWay(CommandBuffer commandBuffer, IViewport viewport, int frameIndex)
        {
            commandBuffer.BindDescriptorSets(VkPipelineBindPoint.Graphics, default, 0, [GlobalShaderBindings.DescriptorSet(viewport.ShaderSlot), _textureSet]);
            commandBuffer.Draw(4);
        }
    }

    public class InstancedStarTechnique
    {
        private int _starCount;

        public void AddStar(float3 direction, float inverseParsecs, byte scale, byte4 color) => _starCount++;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void Render(CommandBuffer commandBuffer, IViewport viewport, int frameIndex)
        {
            commandBuffer.Record("Stars", GlobalShaderBindings.DescriptorSet(viewport.ShaderSlot));
            commandBuffer.Draw(6, _starCount);
        }
    }

    public struct StarRecord { public float3 Direction; public float InverseParsecs; public byte Scale; public byte4 Color; }

    public sealed class Mod
    {
        public List<StarRecord> Stars { get; } = new();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LoadStarBinaries(InstancedStarTechnique technique)
        {
            foreach (StarRecord star in Stars)
                technique.AddStar(star.Direction, star.InverseParsecs, star.Scale, star.Color);
        }
    }

    // Sun flare data per (slot, frame) in one mapped buffer; the compute passes read it.
    public sealed class SunbloomRenderer
    {
        private readonly int _frameCount;
        private readonly BufferEx _sunflareBuffers;
        private readonly MappedMemory _sunflareMemory;

        public SunbloomRenderer(Core.Renderer renderer, int frameCount)
        {
            _frameCount = frameCount;
            _sunflareBuffers = renderer.Allocator.CreateBuffer(new BufferEx.CreateInfo
            {
                Name = "SunFlareData", BufferUsage = VkBufferUsageFlags.UniformBuffer, BufferSize = ByteSize.Of<SunFlareData>(8 * frameCount),
                AllocRequiredProperties = VkMemoryPropertyFlags.HostVisible | VkMemoryPropertyFlags.HostCoherent
            });
            _sunflareMemory = _sunflareBuffers.Map();
        }

        // Writes the viewport's flare data for the frame before rendering starts; Render only draws from it.
        public void Update(IViewport viewport, int frameIndex)
        {
            if (Universe.WorldSun is { } sun) UpdateShaderPass(ComputeFlare(sun, viewport), viewport, frameIndex);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Render(CommandBuffer commandBuffer, IViewport viewport, int frameIndex)
        {
            if (Universe.WorldSun is null) return;
            commandBuffer.BindDescriptorSets(VkPipelineBindPoint.Compute, default, 0, [GlobalShaderBindings.DescriptorSet(viewport.ShaderSlot)]);
            commandBuffer.Dispatch(1, 1, 1);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void UpdateShaderPass(SunFlareData data, IViewport viewport, int frameIndex)
            => _sunflareMemory.Offset(ByteSize.Of<SunFlareData>(viewport.ShaderSlot * _frameCount + frameIndex)).As<SunFlareData>() = data;

        private static SunFlareData ComputeFlare(StellarBody sun, IViewport viewport)
        {
            UboCameraData view = GlobalShaderBindings.CameraData(viewport.ShaderSlot);
            Camera camera = viewport.GetCamera();
            double3 ego = camera.GetPositionEgo(sun);
            double distance = ego.Length();
            float4 clip = float4.Transform(new float4(float3.Pack(ref ego), 1), view.ViewProjection);
            float w = clip.W != 0 ? clip.W : 1;
            float radius = (float)(camera.GetObjectDiameterPixels(2 * sun.MeanRadius, distance) / 2);
            return new SunFlareData
            {
                ScreenspaceSunPosition = new float2(clip.X / w * 0.5f + 0.5f, clip.Y / w * 0.5f + 0.5f), ScreenspaceSunRadius = radius, ScreenspaceGlowRadius = 4 * radius,
                SunDot = (float)(double3.Dot(camera.GetForwardEcl(), ego) / distance), SunDepth = clip.Z / w, SunGlowRadiusMultiplier = 4, InnerGlowRadiusScalar = 1,
                SunColor = new float3(1, 1, 1), AspectRatio = view.AspectRatio, ScreenWidth = view.ScreenWidth, ScreenHeight = view.ScreenHeight, ShowFlare = 1,
                FlareIntensity = 1, GhostOrbMultiplier = 1, BentOrbMultiplier = 1, AllFlareColorScalar = 1, OrbSizeModifier = 1
            };
        }
    }
}

namespace KSA.Rendering.Sun
{
    public sealed class SunMeshRenderable(SimpleVkMesh mesh)
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Draw(ViewHandle view, float4x4 model)
            => MeshBuckets.DrawMeshInstanceAllPasses(mesh, view, new InstanceData { data = new float4(1, 1, 1, 1), model = model });
    }

    // Queues the sun mesh (4 mean radii) while the camera is within StartShowingDistOf; farther out the sunbloom draws the disk.
    public sealed class SunRenderer(SunMeshRenderable mesh)
    {
        public static double StartShowingDistOf(StellarBody sun) => 88 * sun.MeanRadius;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Draw(ViewHandle view)
        {
            StellarBody? sun = Universe.WorldSun;
            Camera camera = Program.RenderedViewport!.GetCamera();
            if (sun == null) return;
            double3 ego = camera.GetPositionEgo(sun);
            if (ego.Length() >= StartShowingDistOf(sun)) return;
            mesh.Draw(view, float4x4.CreateScale((float)(4 * sun.MeanRadius)) * float4x4.CreateTranslation(float3.Pack(ref ego)));
        }
    }
}

namespace KSA.Rendering.Lighting
{
    public readonly record struct CascadedShadowSettings(int CascadeCount);

    public sealed class CascadedShadowSystem : IDisposable
    {
        public CascadedShadowSystem(Program program, GpuTextureSystem textures, int pointSampler, int linearSampler, CascadedShadowSettings settings)
            => CurrentSettings = settings;

        public CascadedShadowSettings CurrentSettings { get; }
        public int CascadeCount => CurrentSettings.CascadeCount;
        public List<int> CascadesToRenderThisFrame { get; } = new();
        public VkDescriptorSet ShadowMapSet { get; private set; } = new(Vk.NewHandle());

        public void UpdateUniforms(ref Camera camera, double3 lightEgo, int frameIndex)
        {
            CascadesToRenderThisFrame.Clear();
            for (int i = 0; i < CascadeCount; i++) CascadesToRenderThisFrame.Add(i);
        }

        public void BeginCascade(CommandBuffer commandBuffer, int cascade, bool clearColor) => commandBuffer.Record(nameof(BeginCascade), ShadowMapSet, cascade, clearColor);
        public void EndCascade(CommandBuffer commandBuffer, int cascade) => commandBuffer.Record(nameof(EndCascade), ShadowMapSet, cascade);
        public void DispatchPostFilterPass(CommandBuffer commandBuffer) => commandBuffer.Record(nameof(DispatchPostFilterPass), ShadowMapSet);
        public void Dispose() => ShadowMapSet = default;
    }
}
