// Stand-in for the game's program (KSA.Program, GameSettings): start-up of renderer, bindings and 8 viewports, the frame in the order the mod reads, rebuild and teardown.
using System.Runtime.CompilerServices;
using Brutal.Numerics;
using Brutal.VulkanApi;
using Brutal.VulkanApi.Abstractions;
using KSA.Rendering;
using KSA.Rendering.Lighting;
using KSA.Rendering.Sun;
using RenderCore;
using RenderCore.Mesh;
using RenderCore.Systems;

namespace KSA
{
    public static class GameSettings
    {
        public static int GetMilkyWayQuality() => 1;
        public static VkSampleCountFlags GetSampleCount() => VkSampleCountFlags._1;
        public static bool ShowVesselInCascadeShadows() => true;
    }

    public sealed class Program : IDisposable
    {
        internal static UboCameraData[] _cameraData = [];
        internal static UboLightingData[] _lightingData = [];
        internal static UboCelestialData[] _celestialData = [];
        internal static UboVesselData[] _vesselData = [];
        internal static double3 _sunPositionEgo;
        private static Core.Renderer? _renderer;
        private static MilkyWayRenderer? _milkyWayRenderer;
        private static PlanetRenderer? _planetRenderer;
        private static CascadedShadowSystem? _csm;
        private int _shadowPointSamplerHandle = 1, _shadowSamplerHandle = 2;
        private int _frame;
        private double _time;
        private readonly InstancedStarTechnique _starTechnique = new();
        private readonly SunRenderer _sunRenderer;
        private readonly SunbloomRenderer _sunbloomRenderer;
        private readonly PlanetTransparenciesRenderer _planetTransparencies = new();
        private readonly OceanRenderer _ocean = new();
        private readonly AtmosphereRenderer _atmosphere = new();
        private readonly CloudRenderer _clouds = new();
        public int ResourceFrameIndex;

        public static Program? Instance { get; private set; }
        public static IGameViewport? MainViewport { get; private set; }
        public static IViewport? RenderedViewport { get; private set; }
        public static RenderTarget? OffscreenTarget { get; private set; }
        public static VkSampler LinearClampedSampler { get; } = new(Vk.NewHandle());
        public static VkSampler PointClampedSampler { get; } = new(Vk.NewHandle());
        public static object? Editor { get; }
        public static Vehicle? ControlledVehicle { get; set; }
        public GpuTextureSystem TextureSystem { get; }
        public UiCoverageMask UiCoverageMask { get; }
        public Mod CoreMod { get; } = new();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Program(IReadOnlyList<string> args)
        {
            _renderer = new Core.Renderer(3, new VkExtent2D(1920, 1080));
            GlobalShaderBindings.Initialize(_renderer, _renderer.MaxFramesInFlight);
            GlobalShaderBindings.CreateDescriptors(_renderer, VkShaderStageFlags.AllGraphics | VkShaderStageFlags.Compute);
            for (int i = 0; i < 8; i++)
            {
                var view = new GameViewport(ViewportRegistry.Allocate(), new Camera()) { Visible = i == 0 };
                ViewportRegistry.Register(view);
                MainViewport ??= view;
            }
            ViewportRegistry.SealAllocation();
            _cameraData = new UboCameraData[8];
            _lightingData = new UboLightingData[8];
            _celestialData = new UboCelestialData[8];
            _vesselData = new UboVesselData[8];
            TextureSystem = new GpuTextureSystem(_renderer);
            UiCoverageMask = new UiCoverageMask(_renderer);
            LoadCoreAssets(_renderer);
            BuildRenderTargets();
            SetCameraUbo();
            _planetRenderer = new PlanetRenderer();
            _milkyWayRenderer = new MilkyWayRenderer(_renderer);
            _csm = new CascadedShadowSystem(this, TextureSystem, _shadowPointSamplerHandle, _shadowSamplerHandle, new CascadedShadowSettings(4));
            _sunRenderer = new SunRenderer(new SunMeshRenderable(ModLibrary.Get<MeshReference>("Sphere").DeviceMesh));
            _sunbloomRenderer = new SunbloomRenderer(_renderer, _renderer.MaxFramesInFlight);
            Scene.Load(args[0], MainViewport!.GetCamera(), CoreMod);
            Instance = this;
            CoreMod.LoadStarBinaries(_starTechnique);
        }

        private static void LoadCoreAssets(Core.Renderer renderer)
        {
            BufferEx Buffer(string name, Brutal.ByteSize size, VkBufferUsageFlags usage) => renderer.Allocator.CreateBuffer(new BufferEx.CreateInfo
            {
                Name = name, BufferUsage = usage, BufferSize = size, AllocRequiredProperties = VkMemoryPropertyFlags.HostVisible | VkMemoryPropertyFlags.HostCoherent
            });
            foreach (var shader in new[] { "DistantSphereVert", "DistantSphereFrag", "SunVert", "SunFrag" }) ModLibrary.Add(shader, new ShaderReference());
            var streams = new[] { Buffer("Sphere_Position", Brutal.ByteSize.Of<float3>(1024), VkBufferUsageFlags.VertexBuffer),
                Buffer("Sphere_Normal", Brutal.ByteSize.Of<float3>(1024), VkBufferUsageFlags.VertexBuffer), Buffer("Sphere_TextureCoords", Brutal.ByteSize.Of<float2>(1024), VkBufferUsageFlags.VertexBuffer) };
            ModLibrary.Add("Sphere", new MeshReference(new SimpleVkMesh("Sphere", 6144, Buffer("Sphere_Indices", Brutal.ByteSize.Of<int>(6144), VkBufferUsageFlags.IndexBuffer), streams)));
            ModLibrary.Add("NoiseTex", Texture(false, 0));
            TextureReference.EmptyCubemap = Texture(true, 1);
        }

        private static TextureReference Texture(bool cubemap, int bindlessHandle)
        {
            var info = new RenderImageCreateInfo { Width = 256, Height = 256, Format = VkFormat.R16G16B16A16Sfloat, Samples = VkSampleCountFlags._1 };
            return new TextureReference(new RenderImage(ref info), new TextureAsset(new TextureData(cubemap)), bindlessHandle);
        }

        public static Core.Renderer? GetRenderer() => _renderer;
        public static PlanetRenderer? GetPlanetRenderer() => _planetRenderer;
        public static CascadedShadowSystem GetCSMSystem() => _csm!;

        public static void SetViewport(CommandBuffer commandBuffer)
        {
            var extent = OffscreenTarget!.Extent;
            commandBuffer.SetViewport(0, [new VkViewport { Width = extent.Width, Height = extent.Height, MaxDepth = 1 }]);
            commandBuffer.SetScissor(0, [new VkRect2D(extent)]);
        }

        private void BuildRenderTargets()
        {
            OffscreenTarget?.Dispose();
            OffscreenTarget = new RenderTarget(_renderer!, "Offscreen", _renderer!.Extent, VkFormat.B10G11R11UfloatPack32, VkFormat.D32Sfloat, 1, GameSettings.GetSampleCount(), true);
        }

        private void SetCameraUbo()
        {
            var extent = _renderer!.Extent;
            foreach (var view in ViewportRegistry.Views)
                if (view is GameViewport viewport)
                {
                    viewport.GetCamera().FramebufferSize = (extent.Width, extent.Height);
                    viewport.Width = extent.Width;
                    viewport.Height = extent.Height;
                }
        }

        // Acquires the next frame slot, then fills the main viewport's uniform data, distant-body data and sun flare data for it.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public FrameAcquireResult OnPreRender(double deltaTime)
        {
            var result = _renderer!.AcquireFrame();
            ResourceFrameIndex = result.Frame.FrameIndex;
            GlobalShaderBindings._currentFrame = result.Frame.FrameIndex;
            UpdateShaderData(deltaTime, MainViewport!);
            StaticCelestialDistanceRendering.UpdateRenderData(MainViewport!, ResourceFrameIndex);
            _sunbloomRenderer.Update(MainViewport!, ResourceFrameIndex);
            return result;
        }

        public void RunFrame(double deltaTime)
        {
            RenderGame(OnPreRender(deltaTime).Frame, deltaTime);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateShaderData(double deltaTime, IViewport viewport)
        {
            int slot = viewport.ShaderSlot;
            Camera camera = viewport.GetCamera();
            _time += deltaTime;
            var worldToView = QuaternionEx.Inverse(camera.Rotation);
            float4x4 view = float4x4.CreateFromQuaternion(floatQuat.Pack(ref worldToView, v => (float)v)), inverseView = default, inverseProjection = default;
            float aspect = (float)camera.FramebufferSize.X / camera.FramebufferSize.Y;
            float4x4 projection = ReverseDepthBufferUtils.CreatePerspectiveFieldOfViewReverseZ(camera.VerticalFov, aspect, camera.NearPlane, camera.FarPlane);
            float4x4.Invert(view, ref inverseView);
            float4x4.Invert(projection, ref inverseProjection);
            _cameraData[slot] = new UboCameraData
            {
                ViewProjection = view * projection, View = view, Projection = projection, InverseView = inverseView, InverseProjection = inverseProjection,
                CameraPosition = new float4(0, 0, 0, 1), NearPlane = camera.NearPlane, FarPlane = camera.FarPlane, AspectRatio = aspect,
                ScreenWidth = camera.FramebufferSize.X, ScreenHeight = camera.FramebufferSize.Y, PbrExposure = 1, Time = (float)_time, Frame = ++_frame
            };

            var lighting = new UboLightingData();
            if (Universe.WorldSun is { } sun)
            {
                double3 sunEgo = camera.GetPositionEgo(sun);
                lighting.SunPositionRadius = new float4(float3.Pack(ref sunEgo), (float)sun.MeanRadius);
                lighting.SunRadius = (float)sun.MeanRadius;
                lighting.SunColor = lighting.OcclusionColor = new float4(1, 1, 1, 1);
                if (ViewportEx.IsMain(viewport)) _sunPositionEgo = sunEgo;
            }
            if (camera.GetEffectiveNearbyCelestial() is { } nearby)
            {
                double3 planetEgo = camera.GetPositionEgo(nearby);
                lighting.PlanetPosition = new float4(float3.Pack(ref planetEgo), nearby is AtmosphericBody ? 1 : 0);
                lighting.PlanetColor = new float4(0.1f, 0.1f, 0.1f, 1);
                lighting.NearestCelestialColor = new float3(0.1f, 0.1f, 0.1f);
            }
            _lightingData[slot] = lighting;

            var celestial = new UboCelestialData();
            _planetRenderer!.CelestialIndices.Clear();
            foreach (var body in Universe.CurrentSystem!.All.OfType<Celestial>())
            {
                if (celestial.BodyCount == 24) break;
                double3 ego = camera.GetPositionEgo(body);
                _planetRenderer.CelestialIndices[body] = celestial.BodyCount;
                celestial.Bodies[celestial.BodyCount++] = new CelestialBody(float3.Pack(ref ego), (float)body.MeanRadius);
            }
            _celestialData[slot] = celestial;
        }

        // The main viewport's frame: shadows, sources, the offscreen pass, then sunbloom, bloom and anti-aliasing preparation.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RenderGame(AcquiredFrame frame, double deltaTime)
        {
            CommandBuffer commandBuffer = frame.CommandBuffer;
            int frameIndex = ResourceFrameIndex;
            IViewport viewport = MainViewport!;
            RenderTarget target = OffscreenTarget!;
            RenderedViewport = viewport;
            RenderShadowCascades(commandBuffer, viewport, frameIndex);
            _planetTransparencies.UpdateRingMeshes(commandBuffer, viewport, frameIndex);
            RenderImageEx.ClearDepthImages(target, commandBuffer);
            PrePassRenderer.CopyDepthImageToSrc(commandBuffer, target);
            target.BeginRendering(commandBuffer, default, default, VkAttachmentLoadOp.Clear, VkAttachmentLoadOp.Load);
            SetViewport(commandBuffer);
            RenderViewport(commandBuffer, viewport, frameIndex);
            _sunRenderer.Draw(new ViewHandle(viewport.ShaderSlot));
            StaticCelestialDistanceRendering.Run(commandBuffer, viewport, frameIndex);
            foreach (Astronomical body in Universe.CurrentSystem!.All)
                if (body is StaticCelestial celestial)
                    celestial.RenderSphere(viewport, commandBuffer, frameIndex);
            if (viewport.GetCamera().GetEffectiveNearbyCelestial() is AtmosphericBody planet)
            {
                _atmosphere.RenderWithCompute(commandBuffer, viewport, planet);
                _clouds.UpdateShadowVolume(commandBuffer, viewport, planet);
                _clouds.RenderWithCompute(commandBuffer, viewport, planet);
                _clouds.RenderVolumetricTrailsOnly(commandBuffer, viewport, planet);
                _ocean.Render(commandBuffer, viewport, planet);
            }
            PartModelRenderer.ColorData.WriteCommands(commandBuffer, viewport, frameIndex);
            PartModelGlass.Shared.WriteCommandsColor(commandBuffer, viewport, frameIndex);
            SplineRenderer.WriteCommands(commandBuffer, viewport, frameIndex);
            GenericMeshRenderer.WriteCommands(commandBuffer, viewport, frameIndex);
            MeshBuckets.Flush(commandBuffer);
            target.EndRendering(commandBuffer);
            _sunbloomRenderer.Render(commandBuffer, viewport, frameIndex);
            OverallBloomRenderer.Render(commandBuffer, target);
            RenderAaPreparePasses(commandBuffer, target);
            RenderedViewport = null;
        }

        // Sky: the Milky Way, then the instanced stars.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RenderViewport(CommandBuffer commandBuffer, IViewport viewport, int frameIndex)
        {
            _milkyWayRenderer!.RenderMilkyWay(commandBuffer, viewport, frameIndex);
            _starTechnique.Render(commandBuffer, viewport, frameIndex);
        }

        private void RenderShadowCascades(CommandBuffer commandBuffer, IViewport viewport, int frameIndex)
        {
            var csm = GetCSMSystem();
            Camera camera = viewport.GetCamera();
            csm.UpdateUniforms(ref camera, _sunPositionEgo, frameIndex);
            foreach (int cascade in csm.CascadesToRenderThisFrame)
            {
                csm.BeginCascade(commandBuffer, cascade, true);
                PartModelRenderer.DepthData.AddCommandsCSM(commandBuffer, viewport, frameIndex, cascade);
                SplineRenderer.DepthData.AddCommandsCSM(commandBuffer, viewport, frameIndex, cascade);
                csm.EndCascade(commandBuffer, cascade);
            }
            csm.DispatchPostFilterPass(commandBuffer);
        }

        private void RenderAaPreparePasses(CommandBuffer commandBuffer, RenderTarget target) => commandBuffer.Record(nameof(RenderAaPreparePasses), target.ColorImage?.ImageView);

        // Waits for the device, rebuilds the size-dependent targets, and waits again before returning.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RebuildRenderer(bool swapchainChanged)
        {
            _renderer!.Device.WaitIdle();
            BuildRenderTargets();
            SetCameraUbo();
            _renderer.AcknowledgeSwapchainRebuild();
            _renderer.Device.WaitIdle();
        }

        // Waits for the device and releases the frame's target; the mod's prefix releases what it owns first.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Dispose()
        {
            _renderer!.Device.WaitIdle();
            OffscreenTarget?.Dispose();
            Instance = null;
            MainViewport = null;
            OffscreenTarget = null;
            _renderer = null;
        }
    }
}
