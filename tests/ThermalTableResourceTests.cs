/*
 * Loads the embedded thermal table and checks Evaluate against reference chromaticities at four
 * temperatures within 0.001, a log-luminance step, and that temperatures past the last record
 * continue from it.
 */
using KSARS.Visuals;
using Xunit;

namespace KSARS.Tests;

public class ThermalTableResourceTests
{
    [Fact]
    public void EmbeddedTableMatchesReferenceValues()
    {
        var table = ThermalSpectrumTable.LoadEmbedded();
        foreach (var (kelvin, x, y) in new[] { (2856.0, 0.4476, 0.4074), (5800.0, 0.3260, 0.3353),
            (6500.0, 0.3135, 0.3236), (1e8, 0.2399, 0.2340) })
        {
            ThermalSample sample = table.Evaluate(kelvin);
            Assert.InRange(sample.X, x - 0.001, x + 0.001);
            Assert.InRange(sample.Y, y - 0.001, y + 0.001);
        }
        Assert.InRange(table.Evaluate(10000).LogLuminance - table.Evaluate(5800).LogLuminance, 1.950, 1.952);
    }

    [Fact]
    public void HotContinuationJoinsLastRecord()
    {
        var table = ThermalSpectrumTable.LoadEmbedded();
        // A point 1e-12 above 1e8 K must match the last record to 1e-9 in every component, so the
        // continuation has no jump at the join.
        ThermalSample last = table.Evaluate(1e8), hot = table.Evaluate(1e8 * (1 + 1e-12));
        Assert.Equal(last.X, hot.X, 1e-9);
        Assert.Equal(last.Y, hot.Y, 1e-9);
        Assert.Equal(last.Z, hot.Z, 1e-9);
        Assert.Equal(last.LogLuminance, hot.LogLuminance, 1e-9);
    }
}
