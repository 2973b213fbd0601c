/*
 * Covers the source, solar and main-view probes through host runs, plus the pure checks they rest
 * on: RenderCompatibility's call-sequence validators fed hand-made call lists, the height handle
 * and solar distance rules, AtlasProjection's framing of a sphere inside a guarded tile, and
 * MainAtlasSlotGuard's matching of an acquired frame to a sync-ring slot. Each validator theory
 * starts from an intact list and applies one mutation chosen by the shape argument. It then
 * expects either success or the exact reason text.
 */
using KSARS.Visuals;
using Xunit;

namespace KSARS.Tests;

public class SourceProbeTests
{
    /// <summary>
    /// Expected head of the status line; the assertion appends the probe's own part after it.
    /// </summary>
    private const string Status = "status: startup observed before allocation; 8 baseline slots; object-atlas/foreground gate not attempted | ";

    /// <summary>A scene with the Sun 14 radii ahead (inside its native 88-radius surface range) and a giant planet beside it.</summary>
    private static string NearSunScene()
    {
        // A GUID in the name gives each call its own temp file. The Ship sits 1e10 from the Sun,
        // about 14.4 Sun radii of 696340000, and the 149896229 in its line is half of c in m/s.
        string path = Path.Combine(Path.GetTempPath(), $"ksars-sun-{Guid.NewGuid():N}.txt");
        File.WriteAllLines(path, ["sun Sun 0 0 0 696340000", "body Giant 200000000 -9000000000 0 71492000",
            "vehicle Ship 0 -10000000000 0 0 149896229 0", "camera 0 1 0 1280 720"]);
        return path;
    }

    [Theory]
    [InlineData(149896229.0, false)]
    [InlineData(0.0, false)]
    [InlineData(4e8, true)]
    public void SourceProbeRecordsTheSunAndTwoBodies(double velocity, bool constrained)
    {
        // 149896229 is c/2 and 0 is rest, and both pass unchanged. 4e8 exceeds c (299792458), so
        // the observer velocity is constrained and the log line about it must appear.
        string output = HostRun.Run([HostRun.Scene(velocity), "--frames", "2"]);
        Assert.Contains("KSARS: solar probe recorded star=Sun observer=Ship", output);
        Assert.Contains("KSARS: solar coverage probe recorded star=Sun", output);
        Assert.Contains("KSARS: solar depth inspection recorded star=Sun", output);
        Assert.Contains("KSARS: source probe recorded capture 1/2 body=Earth", output);
        Assert.Contains("KSARS: source probe recorded capture 2/2 body=Moon", output);
        Assert.Contains(Status + "source probe recorded 2 frozen capture(s)", output);
        Assert.Contains("frozen generation 1/3", output);
        Assert.DoesNotContain("composite probe", output);
        Assert.Equal(constrained, output.Contains("KSARS: source probe observer velocity constrained to sub-luminal for capture"));
    }

    [Fact]
    public void MainViewOverrideCompositesEarthAndOmitsTheTinyMoon()
    {
        string output = HostRun.Example.Value;
        Assert.Contains("KSARS: main probe first composite submission bodies=[Earth]", output);
        Assert.Contains("| main view override active: composite recorded (1/2 resolved bodies", output);
        Assert.Contains("| mainBodies=[Earth] |", output);
        Assert.Contains("| mainOmitted=[Moon:", output);
        Assert.Contains("| nativeOmitted=[Moon:", output);
    }

    [Fact]
    public void SolarReplacementDropsTheNativeSunAndRecordsTheOwnedGlare()
    {
        string output = HostRun.Run([NearSunScene()]);
        Assert.Contains("main view override active: composite recorded (1/2 resolved bodies", output);
        Assert.Contains("main solar presented star=Sun", output);
        Assert.Contains("deferred native Sun mesh queue dropped and Sunbloom flare bypassed", output);
        Assert.Contains("mainSolarPrepared=True mainSolarPresented=True", output);
        Assert.Contains("| solar glare recorded: owned glow+blur+merge star=Sun", output);
        Assert.Contains("lensflare ubo: showFlare=1 intensity=1", output);
        Assert.DoesNotContain("solar glare disabled", output);
    }

    [Fact]
    public void RendererRebuildRetiresFrameResourcesAndTheProbesReturn()
    {
        string output = HostRun.Run(["--frames", "4", "--rebuild-at", "2"]);
        const string rebuilt = "KSARS: source probe renderer epoch 1: rebuild returned through verified native idle; per-frame resources retired; frozen generations retained; mainResume=True compositeResume=True";
        Assert.Contains(rebuilt, output);
        // Only the text after the rebuild line is searched, so the probe lines must appear again
        // after the rebuild, not merely before it.
        string after = output[output.IndexOf(rebuilt)..];
        Assert.Contains("KSARS: main probe first composite submission bodies=[Earth]", after);
        Assert.Contains("rendererEpoch=1 count=1", after);
        Assert.Contains("KSARS: star probe pass allocated", after);
        Assert.Contains("| rendererEpoch=1 boundaryVerified=True |", after);
        Assert.Contains("| main view override active: composite recorded", after);
    }

    /// <summary>
    /// The eleven required calls, in the order the validator accepts.
    /// </summary>
    private static readonly (string Type, string Name)[] SourceCalls =
    [
        ("KSA.Rendering.RenderImageEx", "ClearDepthImages"), ("KSA.PrePassRenderer", "CopyDepthImageToSrc"),
        ("KSA.Rendering.RenderTarget", "BeginRendering"), ("KSA.Program", "SetViewport"), ("KSA.Rendering.Sun.SunRenderer", "Draw"),
        ("KSA.StaticCelestialDistanceRendering", "Run"), ("KSA.StaticCelestial", "RenderSphere"), ("KSA.GenericMeshRenderer", "WriteCommands"),
        ("KSA.SunbloomRenderer", "Render"), ("KSA.OverallBloomRenderer", "Render"), ("KSA.Program", "RenderAaPreparePasses"),
    ];

    [Theory]
    [InlineData("intact", true, "source boundary sequence intact")]
    [InlineData("intact", false, "main BeginRendering depth attachment load op is not Load")]
    [InlineData("missing", true, "missing required source boundary call KSA.StaticCelestialDistanceRendering::Run")]
    [InlineData("duplicate", true, "duplicate required source boundary call KSA.Rendering.Sun.SunRenderer::Draw")]
    [InlineData("swapped", true, "required source boundary call KSA.PrePassRenderer::CopyDepthImageToSrc out of order")]
    public void SourceBoundaryNeedsEachCallOnceInOrderAndADepthLoad(string shape, bool depthLoad, string reason)
    {
        // Index 5 is StaticCelestialDistanceRendering::Run and index 4 is SunRenderer::Draw, the
        // calls the reasons name. Swapping 0 and 1 puts CopyDepthImageToSrc first, and it is the
        // call reported out of order.
        var calls = SourceCalls.ToList();
        if (shape == "missing") calls.RemoveAt(5);
        if (shape == "duplicate") calls.Add(calls[4]);
        if (shape == "swapped") (calls[0], calls[1]) = (calls[1], calls[0]);
        // The intact list with depthLoad false still fails, and the reason names the depth
        // attachment load op.
        Assert.Equal(reason == "source boundary sequence intact", RenderCompatibility.TryValidateSourceBoundary(calls, depthLoad, out string actual));
        Assert.Equal(reason, actual);
    }

    [Theory]
    [InlineData("intact", "solar queue boundary verified: draw defers to bucket queue only")]
    [InlineData("swapped", "required sun queue call KSA.Rendering.Sun.SunRenderer::StartShowingDistOf out of order")]
    [InlineData("immediate", "SunRenderer::Draw records GPU work via Brutal.VulkanApi.CommandBuffer::DrawIndexed")]
    [InlineData("twice", "SunMeshRenderable::Draw must call DrawMeshInstanceAllPasses exactly once")]
    [InlineData("render", "SunMeshRenderable::Draw reaches GPU or unrelated renderer work via KSA.MeshBuckets::Render")]
    public void SolarQueueBoundaryDefersTheSunToTheMeshQueue(string shape, string reason)
    {
        var sun = new List<(string, string)> { ("KSA.Universe", "get_WorldSun"), ("KSA.Camera", "GetPositionEgo"),
            ("KSA.Rendering.Sun.SunRenderer", "StartShowingDistOf"), ("KSA.Rendering.Sun.SunMeshRenderable", "Draw") };
        var mesh = new List<(string, string)> { ("KSA.MeshBuckets", "DrawMeshInstanceAllPasses") };
        // Swapping sun[1] and sun[2] puts StartShowingDistOf before GetPositionEgo, so
        // StartShowingDistOf is reported. An added DrawIndexed counts as immediate GPU work. A
        // second DrawMeshInstanceAllPasses breaks the exactly-once rule. MeshBuckets::Render is
        // refused among the mesh calls.
        if (shape == "swapped") (sun[1], sun[2]) = (sun[2], sun[1]);
        if (shape == "immediate") sun.Add(("Brutal.VulkanApi.CommandBuffer", "DrawIndexed"));
        if (shape == "twice") mesh.Add(mesh[0]);
        if (shape == "render") mesh.Add(("KSA.MeshBuckets", "Render"));
        Assert.Equal(shape == "intact", RenderCompatibility.TryValidateSolarQueueBoundary(sun, mesh, out string actual));
        Assert.Equal(reason, actual);
    }

    [Theory]
    [InlineData("intact", "rebuild idle boundary verified")]
    [InlineData("tworeturns", "rebuild boundary has 2 return instructions; single-return tail required")]
    [InlineData("onewait", "expected exactly 2 Brutal.VulkanApi.VkDeviceExtensions::WaitIdle calls, found 1")]
    [InlineData("waitresult", "Brutal.VulkanApi.VkDeviceExtensions::WaitIdle return type is not System.Void")]
    [InlineData("buildfirst", "required rebuild boundary call KSA.Program::BuildRenderTargets out of order")]
    [InlineData("waitearly", "final WaitIdle does not follow Core.Renderer::AcknowledgeSwapchainRebuild")]
    [InlineData("callafter", "final WaitIdle is not the last call before the single return")]
    [InlineData("instancetail", "idle tail mismatch at -4: expected ldsfld KSA.Program::_renderer, found ldarg.0 <none>")]
    [InlineData("shorttail", "idle tail too short (3 non-NOP instructions)")]
    public void RebuildBoundaryEndsWithTheRenderersWaitIdle(string shape, string reason)
    {
        (string, string, string) Wait(string result = "System.Void") => ("Brutal.VulkanApi.VkDeviceExtensions", "WaitIdle", result);
        // Each entry is type, method and return type. The intact sequence opens and closes with
        // WaitIdle, and AcknowledgeSwapchainRebuild comes just before the final one.
        var calls = new List<(string, string, string)> { Wait(), ("KSA.Program", "BuildRenderTargets", "System.Void"), ("KSA.Program", "SetCameraUbo", "System.Void"),
            ("Core.Renderer", "AcknowledgeSwapchainRebuild", "System.Void"), Wait() };
        // The last four non-NOP instructions the validator expects. The "-4" in the reason shows
        // they are compared from the end. Instancetail replaces the first with ldarg.0, and
        // shorttail drops it, leaving three.
        var tail = new List<(string, string)> { ("ldsfld", "KSA.Program::_renderer"), ("callvirt", "Core.KSADeviceContextEx::get_Device"),
            ("call", "Brutal.VulkanApi.VkDeviceExtensions::WaitIdle"), ("ret", null!) };
        if (shape == "onewait") calls.RemoveAt(4);
        if (shape == "waitresult") calls[4] = Wait("Brutal.VulkanApi.VkResult");
        if (shape == "buildfirst") (calls[0], calls[1]) = (calls[1], calls[0]);
        // Swapping calls[3] and calls[4] moves the last WaitIdle ahead of
        // AcknowledgeSwapchainRebuild.
        if (shape == "waitearly") (calls[3], calls[4]) = (calls[4], calls[3]);
        if (shape == "callafter") calls.Add(("KSA.Program", "SetViewport", "System.Void"));
        if (shape == "instancetail") tail[0] = ("ldarg.0", null!);
        if (shape == "shorttail") tail.RemoveAt(0);
        // The second argument is the count of return instructions; only tworeturns passes 2.
        Assert.Equal(shape == "intact", RenderCompatibility.TryValidateRebuildBoundary(calls, shape == "tworeturns" ? 2 : 1, tail, out string actual));
        Assert.Equal(reason, actual);
    }

    /// <summary>
    /// Arguments are original handle, min, max, neutral handle, then the expected result and
    /// handle. A valid original 5 with range 0..8 is kept, and a NaN bound fails. A missing
    /// original (-1) takes the neutral 3 only when min equals max. Nothing resolves when the
    /// neutral is -1 too, and failures give -1.
    /// </summary>
    [Theory]
    [InlineData(5, 0f, 8f, 3, true, 5)]
    [InlineData(5, float.NaN, 8f, 3, false, -1)]
    [InlineData(-1, 0f, 0f, 3, true, 3)]
    [InlineData(-1, 0f, 8f, 3, false, -1)]
    [InlineData(-1, 0f, 0f, -1, false, -1)]
    public void SourceHeightFallsBackToTheNeutralCubeOnlyForAZeroRange(int original, float min, float max, int neutral, bool resolved, int handle)
    {
        Assert.Equal(resolved, RenderCompatibility.TryResolveSourceHeightHandle(original, min, max, neutral, out int actual));
        Assert.Equal(handle, actual);
    }

    /// <summary>
    /// 1e39 is past float's largest value, about 3.4e38. 1e-46 is below float's smallest positive
    /// value, about 1.4e-45. Zero and NaN are refused too.
    /// </summary>
    [Theory]
    [InlineData(1.5e11, true)]
    [InlineData(1e39, false)]
    [InlineData(1e-46, false)]
    [InlineData(double.NaN, false)]
    [InlineData(0.0, false)]
    public void SolarDistanceMustSurviveFloatPrecision(double distance, bool supported)
        => Assert.Equal(supported, RenderCompatibility.IsSolarDistanceSupported(distance));

    [Fact]
    public void AtlasProjectionFramesTheSphereInsideTheGuardBand()
    {
        // A sphere of radius 1e6 seen from 1e7 has angular radius asin(0.1). An 8-pixel guard on
        // each side of a 512 tile leaves 496 pixels, so the half-FOV tangent is widened by
        // 512/496.
        Assert.True(AtlasProjection.TryCreate(new OpticalVector(1e7, 0, 0), 1e6, 512, 8, out var projection));
        Assert.Equal(Math.Asin(0.1), projection.RestAngularRadius, 12);
        Assert.Equal(Math.Tan(Math.Asin(0.1)) * 512 / 496, projection.TanHalfFov, 12);
        Assert.Equal(1e5, projection.Near, 6);
        Assert.Equal(1.2e7 * 1.01, projection.Far, 3);
        // The sphere's limb lands on the guard band's inner edge; up maps towards the top rows.
        double limb = Math.Tan(Math.Asin(0.1));
        // This limb ray lands at v = 8/512, the first row inside the guard band. A ray pointing
        // away from the sphere, (-1,0,0), cannot be projected.
        Assert.True(projection.TryProjectRestRay(new OpticalVector(1, limb * projection.Up.Y, limb * projection.Up.Z), out double u, out double v));
        Assert.Equal(0.5, u, 12);
        Assert.Equal(8.0 / 512, v, 12);
        Assert.False(projection.TryProjectRestRay(new OpticalVector(-1, 0, 0), out _, out _));
        // A stored depth of 1.0 reconstructs to the near distance, while a depth of 0.0 is
        // refused.
        Assert.True(projection.TryReconstructRadialDistance(0.5, 0.5, 1.0, out double radial));
        Assert.Equal(projection.Near, radial, 6);
        Assert.False(projection.TryReconstructRadialDistance(0.5, 0.5, 0.0, out _));
    }

    /// <summary>
    /// Rejected in turn: an observer on the sphere (distance equal to radius), a NaN radius, a tile
    /// of 18 whose two 8-pixel guards leave 2 pixels, a zero guard, and a zero distance.
    /// </summary>
    [Theory]
    [InlineData(1e6, 1e6, 512, 8)]
    [InlineData(1e7, double.NaN, 512, 8)]
    [InlineData(1e7, 1e6, 18, 8)]
    [InlineData(1e7, 1e6, 512, 0)]
    [InlineData(0, 1e6, 512, 8)]
    public void AtlasProjectionRejectsAnEnclosedObserverOrADegenerateTile(double distance, double radius, int tile, int guard)
        => Assert.False(AtlasProjection.TryCreate(new OpticalVector(distance, 0, 0), radius, tile, guard, out _));

    [Theory]
    [InlineData(0.0, 0.5, true, 2 * 0.5 / 0.8660254037844386 * 100 * (1 + 1e-6))]
    [InlineData(1.0, 0.5, false, 0.0)]
    public void ObservedPixelDiameterNeedsTheCapInFront(double offAxis, double sin, bool measured, double diameter)
    {
        // Sin 0.5 gives a 30-degree cap. Looking along its axis, the expected diameter is 2·tan
        // 30° = 2·0.5/0.866, times 100, times 1 + 1e-6. With offAxis 1 the view direction (1,0,0)
        // is perpendicular to the axis (0,0,1), so nothing is measured and the diameter is 0.
        var cap = new ObservedSphericalCap(new OpticalVector(0, 0, 1), Math.Asin(sin), Math.Sqrt(1 - sin * sin), sin);
        Assert.Equal(measured, AtlasProjection.TryGetObservedPixelDiameter(cap, new OpticalVector(offAxis, 0, 1 - offAxis), 100, 100, out double actual));
        Assert.Equal(diameter, actual, 9);
    }

    /// <summary>
    /// fences[i] and commands[i] form ring slot i, and the pair 12/22 sits at slot 1. The pair 12
    /// with 23 fails because 23 is at slot 2. Duplicate entries report slot 0 but still fail, since
    /// no unique slot is proved.
    /// </summary>
    [Theory]
    [InlineData(new long[] { 11, 12, 13 }, new long[] { 21, 22, 23 }, 12L, 22L, 1, "validated")]
    [InlineData(new long[] { 11, 12 }, new long[] { 21, 22, 23 }, 12L, 22L, -1, "sync ring handle lists empty or mismatched (2/3)")]
    [InlineData(new long[] { 11, 0 }, new long[] { 21, 0 }, 0L, 0L, -1, "acquired frame exposes a zero fence or command buffer handle")]
    [InlineData(new long[] { 11, 12, 13 }, new long[] { 21, 22, 23 }, 12L, 23L, -1, "acquired fence/command buffer pair not present in the sync ring")]
    [InlineData(new long[] { 12, 12 }, new long[] { 22, 22 }, 12L, 22L, 0, "acquired frame pair matches multiple sync ring slots; cannot prove unique slot")]
    public void AcquiredSlotIsTheOneRingEntryHoldingBothHandles(long[] fences, long[] commands, long fence, long command, int index, string reason)
    {
        // The long test values are cast to nint to match the guard's handle parameters.
        bool found = MainAtlasSlotGuard.TryFindAcquiredSlot(fences.Select(f => (nint)f).ToArray(), commands.Select(c => (nint)c).ToArray(), (nint)fence, (nint)command, out int slot, out string actual);
        Assert.Equal(reason == "validated", found);
        Assert.Equal(index, slot);
        Assert.Equal(reason, actual);
    }
}
