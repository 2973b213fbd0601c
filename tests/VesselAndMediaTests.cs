using System.Reflection;
using System.Runtime.InteropServices;
using Brutal.Numerics;
using Brutal.VulkanApi;
using Brutal.VulkanApi.Abstractions;
using KSA;
using KSARS.Visuals;
using Xunit;

namespace KSARS.Tests;

/// <summary>The host example at about beta 0.5 (the example scene) and at rest, run once for the class.</summary>
public sealed class VesselAndMediaRuns
{
	public string Moving { get; } = HostRun.Example.Value;
	public string Rest { get; } = HostRun.Run([HostRun.Scene(0)]);

	// The vessel 1.5 Earth radii from Earth's centre (-y), moving along +x at beta 0.5: Earth's
	// atmosphere, clouds and ocean are drawn from the camera's position relative to it.
	public string NearPlanet { get; } = HostRun.Run([HostRun.Scene("vehicle Ship 149597870700 -9556500 0 149896229 0 0")]);
}

/// <summary>
/// Vessel lighting, vessel shadows and apparent body positions. One class: the media tests set the
/// mod's static install flag and the game's main viewport.
/// </summary>
[Collection("Mod statics")]
public class VesselAndMediaTests(VesselAndMediaRuns runs) : IClassFixture<VesselAndMediaRuns>
{
	private const double C = PhysicsConstants.SpeedOfLight;
	private static readonly PresentationVelocity HalfC = RelativisticOpticsTests.AlongX(0.5);

	// Aberration at beta 0.5 along +x of a rest direction at cos(angle to +x) = cosine.
	private static double SeenCos(double cosine) => (cosine + 0.5) / (1 + 0.5 * cosine);

	[Fact]
	public void VesselLighting_PresentedInMotionIdleAtRest()
	{
		Assert.Contains("KSARS: vessel lighting probe resources allocated against the global descriptor layout", runs.Moving);
		Assert.Matches(@"vessel lighting probe presented: aberrated sun \+ planet fill bound, sun \+ fill colors Doppler-shifted \(D=1\.155, gainCap=4\);.* beta=0\.5 q=0\.57735 frame=\d fills=3;", runs.Moving);
		Assert.Contains("vessel lighting probe idle: observer at rest; owned copy identical, native vessel lighting retained", runs.Rest);
	}

	[Fact]
	public void VesselShadows_OwnedCascadesInMotionIdleAtRest()
	{
		Assert.Contains("KSARS: vessel shadow probe owned cascaded shadow system allocated (4 cascades, native settings snapshot)", runs.Moving);
		Assert.Contains("vessel shadow probe presented: owned 4-cascade map recorded with aberrated sun direction; beta=0.5 cascades=4 frames=3;", runs.Moving);
		Assert.Contains("vessel shadow probe idle: observer at rest; owned map identical, native cascaded shadows retained", runs.Rest);
		Assert.DoesNotContain("owned cascaded shadow system allocated", runs.Rest);
	}

	[Fact]
	public void Media_TransformsInMotionRestoresTheRestSunEachFrame()
	{
		Assert.Matches(@"media probe active: .*sunbloom apparent-bound=yes \(1 anchors\), relativistic disk/bloom data=yes; transforms=[1-9]\d* transpiledCalls=5 shadingRest=3;", runs.Moving);
		Assert.Contains("transforms=0 transpiledCalls=5 shadingRest=3;", runs.Rest);
		Assert.DoesNotContain("media probe disabled", runs.Moving + runs.Rest);
		// Earth straight ahead of the camera at rest (+y) is seen at 60 degrees from the motion (+x).
		foreach (string pass in new[] { "Ocean", "Atmosphere", "CloudShadowVolume", "Clouds", "CloudTrails" })
			Assert.Contains($"media: {pass} Earth camera=(-4778250, -8276172, -0)", runs.NearPlanet);
	}

	// Eye at the origin; sun at +y (seen at 60 degrees from the motion), planet behind at 135 degrees.
	private static (UboLightingData, UboCelestialData) Lighting(double sunY, double planetOffset)
	{
		var lighting = new UboLightingData
		{
			SunPositionRadius = new float4(0, (float)sunY, 0, 7e8f), SunColor = new float4(1, 1, 1, 1), OcclusionColor = new float4(0.5f, 0.5f, 0.5f, 1),
			PlanetPosition = new float4((float)-planetOffset, 0, (float)planetOffset, 1), PlanetColor = new float4(0.1f, 0.1f, 0.1f, 1), NearestCelestialColor = new float3(0.2f, 0.2f, 0.2f)
		};
		var celestial = new UboCelestialData { BodyCount = 2 };
		celestial.Bodies[0] = new CelestialBody(new float3(0, 1e9f, 0), 1e8f);
		celestial.Bodies[1] = new CelestialBody(new float3(1e9f, 0, 0), 1e6f);
		return (lighting, celestial);
	}

	[Fact]
	public void TryAberrateLighting_AberratesSunAndFillWithTheirOwnGainsAndReencodesOccluders()
	{
		var (lighting, celestial) = Lighting(1e11, 1e7);
		Assert.True(RelativisticSpaceRenderer.TryAberrateLighting(new Camera(), new Vehicle(), ref lighting, ref celestial, in HalfC));

		var sun = lighting.SunPositionRadius;
		Assert.Equal(0.5, sun.X / 1e11, 5);
		Assert.Equal(Math.Sqrt(0.75), sun.Y / 1e11, 5);
		Assert.Equal(7e8f, sun.W);
		// Blue-shifted and brighter; the occlusion colour takes the same gains.
		Assert.True(lighting.SunColor.Z > lighting.SunColor.X && lighting.SunColor.X > 1);
		Assert.Equal(0.5f * lighting.SunColor.X, lighting.OcclusionColor.X, 5);
		Assert.Equal(0.5f * lighting.SunColor.Z, lighting.OcclusionColor.Z, 5);

		double cos = SeenCos(-Math.Sqrt(0.5)), distance = 1e7 * Math.Sqrt(2);
		Assert.Equal(cos, lighting.PlanetPosition.X / distance, 5);
		Assert.Equal(Math.Sqrt(1 - cos * cos), lighting.PlanetPosition.Z / distance, 5);
		// The fill from behind is red-shifted, and the nearest-celestial colour follows its gains.
		Assert.True(lighting.PlanetColor.X > lighting.PlanetColor.Z);
		Assert.Equal(2 * lighting.PlanetColor.X, lighting.NearestCelestialColor.X, 5);
		Assert.Equal(2 * lighting.PlanetColor.Z, lighting.NearestCelestialColor.Z, 5);

		// Body 0 covers the rest sun: its occluder sits halfway along the apparent sun, wider than it.
		double angle = Math.Asin(7e8 / 1e11);
		Assert.Equal(0.5, celestial.Bodies[0].Position.X / 0.5e11, 4);
		Assert.Equal(Math.Sqrt(0.75), celestial.Bodies[0].Position.Y / 0.5e11, 4);
		Assert.Equal(0.5e11 * Math.Sin(1.05 * angle) / 0.999, celestial.Bodies[0].Radius, 1e-4 * celestial.Bodies[0].Radius);
		// Body 1 does not: it moves beyond the sun along its own apparent direction (+x stays +x).
		Assert.Equal(2e11f, celestial.Bodies[1].Position.X, 1e5f);
		Assert.Equal(1e6f, celestial.Bodies[1].Radius);
	}

	[Theory]
	[InlineData(1e39, 1e11, 1e7, false)] // eye beyond float range
	[InlineData(0, 0, 1e7, false)] // sun at the eye
	[InlineData(0, 1e11, 0, true)] // planet at the eye: the fill keeps its game values
	public void TryAberrateLighting_NeedsEyeAndSunButNotTheFill(double vehicleX, double sunY, double planetOffset, bool expected)
	{
		var (lighting, celestial) = Lighting(sunY, planetOffset);
		var before = lighting;
		var vehicle = new Vehicle { Position = new double3(vehicleX, 0, 0) };
		Assert.Equal(expected, RelativisticSpaceRenderer.TryAberrateLighting(new Camera(), vehicle, ref lighting, ref celestial, in HalfC));
		if (expected)
		{
			Assert.Equal(before.PlanetPosition, lighting.PlanetPosition);
			Assert.Equal(before.PlanetColor, lighting.PlanetColor);
		}
	}

	private static readonly OpticalVector RestSun = new(0, 0, 1000);

	[Theory]
	[InlineData(0, 0, 0, 5, 1)] // at the eye
	[InlineData(0, 0, 2000, 500, 1)] // beyond the sun
	[InlineData(100, 0, 100, 1, 1)] // well off the sun
	[InlineData(0, 0, 100, 5, 0)] // covers the sun
	public void EvaluateRestEclipseFactor_ClearOrFull(double x, double y, double z, double radius, double expected)
	{
		Assert.Equal(expected, RelativisticSpaceRenderer.EvaluateRestEclipseFactor(new OpticalVector(x, y, z), radius, RestSun, 10, out double t));
		Assert.Equal(0, t);
	}

	[Fact]
	public void EvaluateRestEclipseFactor_PenumbraEasesTheOverlap()
	{
		// A body wider than the sun, a quarter of the way from the inner to the outer limit: 3t² - 2t³.
		double bodyAngle = Math.Asin(5 * 0.999 / 100), separation = bodyAngle - 0.5 * Math.Asin(0.01);
		var body = new OpticalVector(100 * Math.Sin(separation), 0, 100 * Math.Cos(separation));
		Assert.Equal(0.15625, RelativisticSpaceRenderer.EvaluateRestEclipseFactor(body, 5, RestSun, 10, out double t), 9);
		Assert.Equal(0.25, t, 9);
	}

	[Fact]
	public void EvaluateRestEclipseFactor_SmallBodyInsideTheSunDimsByItsArea()
	{
		double bodyAngle = Math.Asin(2 * 0.999 / 500), sunAngle = Math.Asin(0.01);
		Assert.Equal(1 - bodyAngle * bodyAngle / (sunAngle * sunAngle), RelativisticSpaceRenderer.EvaluateRestEclipseFactor(new OpticalVector(0, 0, 500), 2, RestSun, 10, out _), 9);
	}

	[Theory]
	[InlineData(0, 0, 100, 5)] // full shadow
	[InlineData(100, 0, 100, 1)] // unshadowed
	[InlineData(0.5, 0, 100, 1)] // penumbra
	[InlineData(0, 0, 500, 2)] // inside the sun's disk
	public void TryEncodeEclipseOccluder_ApparentDiskTestGivesTheRestVerdict(double x, double y, double z, double radius)
	{
		double factor = RelativisticSpaceRenderer.EvaluateRestEclipseFactor(new OpticalVector(x, y, z), radius, RestSun, 10, out double t);
		var sunDirection = new OpticalVector(0.6, 0, 0.8);
		var preferred = new OpticalVector(0.8, 0.1, 0.6);
		Assert.True(RelativisticSpaceRenderer.TryEncodeEclipseOccluder(factor, t, sunDirection, 1000, Math.Asin(0.01), preferred, radius,
			out OpticalVector offset, out double encodedRadius));

		double seen = RelativisticSpaceRenderer.EvaluateRestEclipseFactor(offset, encodedRadius, sunDirection * 1000, 10, out double seenT);
		Assert.Equal(factor, seen, 6);
		Assert.Equal(t, seenT, 6);
		// Any offset from the sun lies on the body's side.
		Assert.True(offset.Dot(preferred) / Math.Sqrt(offset.LengthSquared()) >= sunDirection.Dot(preferred) - 1e-12);
	}

	[Theory]
	[InlineData(0, 1000, 0.01, 0)] // zero sun direction
	[InlineData(1, 0, 0.01, 0)] // sun at no distance
	[InlineData(1, 1000, 0, 0)] // sun of no size
	[InlineData(1, 1000, 0.01, double.NaN)] // no verdict
	public void TryEncodeEclipseOccluder_RefusesBadInputAndKeepsTheRestRadius(double sunZ, double distance, double angle, double factor)
	{
		Assert.False(RelativisticSpaceRenderer.TryEncodeEclipseOccluder(factor, 0, new OpticalVector(0, 0, sunZ), distance, angle,
			new OpticalVector(1, 0, 0), 7, out OpticalVector offset, out double radius));
		Assert.Equal(0, offset.LengthSquared());
		Assert.Equal(7, radius);
	}

	[Theory]
	[InlineData("body", true)]
	[InlineData("inactive", false)]
	[InlineData("followed", false)]
	[InlineData("same bubble", false)]
	[InlineData("co-moving", false)]
	[InlineData("no velocity", false)]
	[InlineData("at the eye", false)]
	public void TryAberrateEgo_AberratesOnlyBodiesMovingRelativeToTheObserver(string kind, bool expected)
	{
		var leader = new Vehicle();
		var ship = new Vehicle { Velocity = new double3(0.5 * C, 0, 0), BubbleLeader = leader };
		var camera = new Camera { Following = ship };
		object arg = kind switch
		{
			"followed" => ship,
			"same bubble" => new Vehicle { BubbleLeader = leader },
			"co-moving" => new Astronomical { Velocity = ship.Velocity },
			"no velocity" => new Astronomical { Velocity = new double3(double.NaN, 0, 0) },
			_ => new Astronomical()
		};
		double3 rest = kind == "at the eye" ? new double3(0, 0, 0) : new double3(0, 1e8, 0);

		var mainViewport = typeof(KSA.Program).GetProperty(nameof(KSA.Program.MainViewport))!;
		var installed = typeof(RelativisticSpaceRenderer).GetField("s_mediaInstalled", BindingFlags.Static | BindingFlags.NonPublic)!;
		var system = Universe.CurrentSystem;
		Universe.CurrentSystem ??= new CelestialSystem();
		mainViewport.SetValue(null, new GameViewport(new ViewportAllocation(1, 0), camera) { Visible = true });
		installed.SetValue(null, kind != "inactive");
		try
		{
			Assert.Equal(expected, RelativisticSpaceRenderer.TryAberrateEgo(camera, arg, rest, out double3 seen));
			if (!expected)
				Assert.Equal(rest, seen);
			else
			{
				Assert.Equal(0.5e8, seen.X, 1e-3);
				Assert.Equal(Math.Sqrt(0.75) * 1e8, seen.Y, 1e-3);
			}
		}
		finally
		{
			installed.SetValue(null, false);
			mainViewport.SetValue(null, null);
			Universe.CurrentSystem = system;
		}
	}

	private static (object Ubo, BufferEx Buffer) NewUbo()
	{
		var renderer = new Core.Renderer(3, new VkExtent2D(1920, 1080));
		var layout = renderer.Device.CreateDescriptorSetLayout(new DescriptorSetLayoutEx.CreateInfo
		{
			Bindings = [new() { Binding = 0, DescriptorType = VkDescriptorType.UniformBuffer, DescriptorCount = 1 },
				new() { Binding = 1, DescriptorType = VkDescriptorType.UniformBuffer, DescriptorCount = 1 }]
		});
		Type type = typeof(RelativisticSpaceRenderer).GetNestedType("VesselLightingUbo", BindingFlags.NonPublic)!;
		object ubo = Activator.CreateInstance(type, BindingFlags.Instance | BindingFlags.NonPublic, null, [renderer, layout, 3, 0], null)!;
		return (ubo, renderer.Allocator.Buffers.Single(b => b.Name == "KSARS_VesselLighting_Ubo"));
	}

	[Fact]
	public void VesselLightingUbo_WriteFramePutsEachBlockAtItsFramesOffset()
	{
		var (ubo, buffer) = NewUbo();
		var camera = new UboCameraData { Frame = 11 };
		var lighting = new UboLightingData { SunRadius = 22 };
		var celestial = new UboCelestialData { BodyCount = 3 };
		var vessel = new UboVesselData { PositionEgo = new float4(4, 0, 0, 0) };
		ubo.GetType().GetMethod("WriteFrame", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(ubo, [1, camera, lighting, celestial, vessel]);

		int cameraSize = Marshal.SizeOf<UboCameraData>(), lightingSize = Marshal.SizeOf<UboLightingData>(), celestialSize = Marshal.SizeOf<UboCelestialData>();
		int stride = (cameraSize + lightingSize + celestialSize + Marshal.SizeOf<UboVesselData>() + 255) / 256 * 256;
		Span<byte> frame = buffer.Bytes.Slice(stride, stride);
		Assert.Equal(11, MemoryMarshal.Read<UboCameraData>(frame).Frame);
		Assert.Equal(22, MemoryMarshal.Read<UboLightingData>(frame[cameraSize..]).SunRadius);
		Assert.Equal(3, MemoryMarshal.Read<UboCelestialData>(frame[(cameraSize + lightingSize)..]).BodyCount);
		Assert.Equal(4, MemoryMarshal.Read<UboVesselData>(frame[(cameraSize + lightingSize + celestialSize)..]).PositionEgo.X);
		Assert.DoesNotContain(buffer.Bytes[..stride].ToArray().Concat(buffer.Bytes[(2 * stride)..].ToArray()), b => b != 0);
	}

	[Fact]
	public void VesselLightingUbo_SecondDisposeIsHarmless()
	{
		var (ubo, buffer) = NewUbo();
		((IDisposable)ubo).Dispose();
		((IDisposable)ubo).Dispose();
		Assert.Equal(0, buffer.Mappings);
		Assert.True(buffer.VkBuffer.IsNull());
	}
}
