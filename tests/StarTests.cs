/*
 * Checks the star path end to end and in parts: the shared example run must report capture, the
 * spectral cache and presentation of the scene's three stars, a bad star must degrade the catalog,
 * and the cache and GPU builder are tested on the embedded thermal table.
 */
using System.Runtime.InteropServices;
using KSARS.Visuals;
using Xunit;

namespace KSARS.Tests;

public class StarTests
{
	private static readonly ThermalSpectrumTable Table = ThermalSpectrumTable.LoadEmbedded();

	[Fact]
	public void StarCatalogCapture_RecordsEveryStarOfTheScene() =>
		Assert.Contains("star catalog capture installed: raw direction/scale/RGB records only; thermal table v2 ready; no spectral transform active"
			+ " | 3 raw records across 1 source(s); raw | spectral cache: 3 catalog color(s) -> 3 fitted model(s)", HostRun.Example.Value);

	[Fact]
	public void RelativisticStarPass_PresentsTheCatalog() =>
		Assert.Contains("star probe presented: 3 cataloged star(s), 3 fitted;", HostRun.Example.Value);

	[Fact]
	public void MilkyWayPass_PresentsTheAdaptedInstalledShader() =>
		Assert.Contains("milky way probe presented: inverse aberration + Doppler-shifted effective-temperature band active; native draw skipped", HostRun.Example.Value);

	[Fact]
	public void ZeroDirectionStar_DiscardsTheBatchAndKeepsNativeStars()
	{
		string scene = HostRun.Scene(149896229);
		// A star record with a zero direction is appended to a fresh scene, so the run must
		// discard the batch.
		File.AppendAllLines(scene, ["star 0 0 0 0.5 3 255 255 255"]);
		string output = HostRun.Run([scene]);
		File.Delete(scene);
		Assert.Contains("0 raw records across 0 source(s); degraded: star catalog batch discarded: invalid record", output);
		Assert.DoesNotContain("star probe presented", output);
	}

	[Fact]
	public void SpectralCache_KeysOnRgbAndKeepsBlackWithoutModel()
	{
		var cache = new StarSpectralCache(Table);
		Assert.True(cache.TryGet(0x0050_78FFu, out var model));
		Assert.True(cache.TryGet(0xAA50_78FFu, out var same));
		// Keys differing only in the top byte share one model, so only the low 24 bits form the
		// key.
		Assert.Same(model, same);
		Assert.False(cache.TryGet(0xFF00_0000u, out var black));
		Assert.Null(black);
		// Black counts as a cached colour but yields no model: two colours, one model.
		Assert.Equal((2, 1), (cache.CachedColorCount, cache.ModelCount));
		Assert.Null(cache.Failure);
	}

	[Fact]
	public void GpuBuilder_UnpacksRedFirstAndMarksUnfittedColours()
	{
		var red = new StarCatalog.Entry(new OpticalVector(0, 1, 0), 255, 0xFF50_78FFu);
		var black = new StarCatalog.Entry(new OpticalVector(1, 0, 0), 0, 0);
		var built = StarGpuBuilder.Build([red, black, red], new StarSpectralCache(Table), out int fitted);
		Assert.Equal(StarGpuBuilder.RecordBytes, Marshal.SizeOf<StarGpuBuilder.StarGpu>());
		// fitted counts records, not distinct colours: both red entries count, black does not.
		Assert.Equal(2, fitted);
		Assert.Equal((1f, 120 / 255f, 80 / 255f, 1f), (built[0].ColorR, built[0].ColorG, built[0].ColorB, built[0].Scale01));
		Assert.InRange(built[0].Temperature, 2000, 4500);
		Assert.Equal((float)StarFluxReference.Integrate(255), built[2].Flux);
		// An unfitted colour is marked by Temperature -1 with zero thermal Y, log luminance and
		// flux, while its direction is still copied.
		Assert.Equal((1f, -1f, 0f, 0f, 0f), (built[1].DirectionX, built[1].Temperature, built[1].ThermalY, built[1].LogRestLuminance, built[1].Flux));
	}
}
