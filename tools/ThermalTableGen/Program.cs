// Writes KSARS.ThermalTable.v2.bin (the format src/ThermalSpectrumTable.cs Read reads)
// from a CIE 1931 2° colour-matching-function file in colord's CMF format.
// Usage: dotnet run --project tools/ThermalTableGen -- <cmf path> <out path>
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using KSARS.Visuals;

const int Count = 1024;
const double MaximumKelvin = 1.0e8;
const double h = PlanckSpectrum.PlanckConstant, k = PlanckSpectrum.BoltzmannConstant, c = 2.99792458e8;

if (args.Length != 2)
{
    Console.Error.WriteLine("usage: ThermalTableGen <cmf path> <out path>");
    return 1;
}
byte[] source = File.ReadAllBytes(args[0]);
string[] lines = Encoding.ASCII.GetString(source).Split('\n');
double Field(string name) => double.Parse(
    lines.First(l => l.StartsWith(name + "\t")).Split('\t')[1], CultureInfo.InvariantCulture);
double startNm = Field("SPECTRAL_START_NM"), endNm = Field("SPECTRAL_END_NM");
int bands = (int)Field("SPECTRAL_BANDS");
// The first data block holds x̄, ȳ, z̄, one line each (the file repeats the block).
int begin = Array.FindIndex(lines, l => l.Trim() == "BEGIN_DATA") + 1;
double[][] cmf = lines[begin..(begin + 3)].Select(l => l.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
    .Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray()).ToArray();
if (cmf.Any(row => row.Length != bands))
    throw new InvalidDataException("CMF rows do not match SPECTRAL_BANDS.");
double stepMeters = (endNm - startNm) / (bands - 1) * 1e-9;
double[] wavelength = Enumerable.Range(0, bands).Select(j => (startNm + j * (endNm - startNm) / (bands - 1)) * 1e-9).ToArray();

static double LogSumExp(IEnumerable<double> terms)
{
    double[] t = terms.Where(double.IsFinite).ToArray();
    double max = t.Max();
    return max + Math.Log(t.Sum(v => Math.Exp(v - max)));
}

using var payload = new MemoryStream();
using (var writer = new BinaryWriter(payload, Encoding.ASCII, leaveOpen: true))
{
    writer.Write(Encoding.ASCII.GetBytes("KSARSTH2"));
    writer.Write(2);
    writer.Write(Count);
    writer.Write(1.0);
    writer.Write(MaximumKelvin);
    writer.Write(SHA256.HashData(source));
    for (int i = 0; i < Count; i++)
    {
        double kelvin = Math.Pow(10, 8.0 * i / (Count - 1));
        double[] logRadiance = wavelength.Select(w =>
            PlanckSpectrum.TryLogWavelengthRadiance(w, kelvin, out double l) ? l : throw new ArithmeticException()).ToArray();
        // ln ∫ cmf_k B_λ dλ per channel, summed in log space (at 1 K the radiance underflows a double).
        double[] logChannel = cmf.Select(row => LogSumExp(
            Enumerable.Range(0, bands).Select(j => Math.Log(row[j]) + logRadiance[j])) + Math.Log(stepMeters)).ToArray();
        double logTotal = LogSumExp(logChannel);
        foreach (double logValue in logChannel)
            writer.Write(Math.Exp(logValue - logTotal));
        writer.Write(logChannel[1]);
    }
    // Rayleigh-Jeans series B_λ = 2hc²/λ⁵ (1/x − 1/2 + x/12), x = hc/(λkT), at T = Tmax·(1/r): per channel
    // constant, linear and quadratic terms in r, times T/Tmax.
    double Moment(int channel, int power) => Enumerable.Range(0, bands)
        .Sum(j => cmf[channel][j] * Math.Pow(wavelength[j], -power)) * stepMeters;
    for (int channel = 0; channel < 3; channel++)
        writer.Write(2 * c * k * MaximumKelvin * Moment(channel, 4));
    for (int channel = 0; channel < 3; channel++)
        writer.Write(-h * c * c * Moment(channel, 5));
    for (int channel = 0; channel < 3; channel++)
        writer.Write(h * h * c * c * c / (6 * k * MaximumKelvin) * Moment(channel, 6));
}
File.WriteAllBytes(args[1], payload.ToArray());
Console.WriteLine($"SourceSha256   {Convert.ToHexString(SHA256.HashData(source))}");
Console.WriteLine($"ArtifactSha256 {Convert.ToHexString(SHA256.HashData(payload.ToArray()))}");
return 0;
