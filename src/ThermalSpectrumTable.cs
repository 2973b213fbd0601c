/*
 * Loads a fixed-size binary table of thermal chromaticity and log luminance, validates it and
 * samples it by temperature. Read checks the size, checksum, header and every record before
 * building an instance, so Evaluate and WriteGpuTable can rely on finite, normalized, increasing
 * data. Evaluate interpolates linearly in log temperature between 1 K and 1e8 K, returns a dark
 * sample below that range and uses a quadratic continuation above it. WriteGpuTable packs the same
 * rows and coefficients into float4 rows.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Brutal.Numerics;

namespace KSARS.Visuals;

/// <summary>
/// One thermal table sample: normalized chromaticity and natural-log luminance.
/// </summary>
internal readonly record struct ThermalSample(double X, double Y, double Z, double LogLuminance)
{
	/// <summary>
	/// Only the below-range sample from Evaluate is dark; table records are required to have finite
	/// log luminance.
	/// </summary>
	internal bool IsDark => double.IsNegativeInfinity(LogLuminance);
}

internal sealed class ThermalSpectrumTable
{
	internal const string ResourceName = "KSARS.ThermalTable.v2.bin";
	internal const string ArtifactSha256 = "76E5163924C418F49E5A0861FAB48DCC36CA276CC0140FE21039A14283611114";
	private const string SourceSha256 = "E25A42F273EB6BEC32E5F7143C7EC168ABA7FACFB9CE034AD5E40A6AC5CD2BD1";
	private const int Count = 1024;
	private const double MinimumKelvin = 1.0;
	private const double MaximumKelvin = 1.0e8;
	/// <summary>
	/// The minimum is 1 K, whose log is 0, so the log of the maximum alone spans the whole
	/// log-temperature axis.
	/// </summary>
	private static readonly double LogRange = Math.Log(MaximumKelvin);
	private readonly ThermalSample[] _entries;
	private readonly double[] _continuation;

	private ThermalSpectrumTable(ThermalSample[] entries, double[] continuation)
	{
		_entries = entries;
		_continuation = continuation;
	}

	internal static ThermalSpectrumTable LoadEmbedded()
	{
		using Stream stream = typeof(ThermalSpectrumTable).Assembly.GetManifestResourceStream(ResourceName)
			?? throw new InvalidDataException("Embedded thermal spectrum table is missing.");
		return Read(stream);
	}

	internal static ThermalSpectrumTable Read(Stream source)
	{
		// 32 904 bytes = a 64-byte header (8 magic bytes, two 4-byte ints, two doubles and a
		// 32-byte hash) + 1024 records of four doubles (32 768) + 9 continuation doubles (72).
		byte[] payload = new byte[32_904];
		source.ReadExactly(payload);
		// Any byte after the payload is rejected, so the stream must hold exactly one table.
		if (source.ReadByte() != -1)
			throw new InvalidDataException("Thermal spectrum table has trailing data.");
		// The whole payload is hashed before any field is parsed, so corrupt data fails here
		// rather than in the header or record checks.
		if (Convert.ToHexString(SHA256.HashData(payload)) != ArtifactSha256)
			throw new InvalidDataException("Thermal spectrum table checksum mismatch.");

		using var reader = new BinaryReader(new MemoryStream(payload), Encoding.UTF8);
		// Version, row count, temperature bounds and source hash must match exactly; a table built
		// for other bounds would map its rows to the wrong temperatures.
		if (Encoding.ASCII.GetString(reader.ReadBytes(8)) != "KSARSTH2" ||
			reader.ReadInt32() != 2 || reader.ReadInt32() != Count ||
			reader.ReadDouble() != MinimumKelvin || reader.ReadDouble() != MaximumKelvin ||
			Convert.ToHexString(reader.ReadBytes(32)) != SourceSha256)
			throw new InvalidDataException("Unsupported thermal spectrum table header.");

		var entries = new ThermalSample[Count];
		// Starting at negative infinity lets the first record pass the ordering check with any
		// finite luminance, and each later record must be strictly larger.
		double previous = double.NegativeInfinity;
		for (int i = 0; i < Count; i++)
		{
			var sample = new ThermalSample(reader.ReadDouble(), reader.ReadDouble(),
				reader.ReadDouble(), reader.ReadDouble());
			// Each record must be a chromaticity triple with positive Y whose components sum to 1
			// within 1e-10.
			if (!double.IsFinite(sample.X) || !double.IsFinite(sample.Y) || !double.IsFinite(sample.Z) ||
				sample.X < 0 || sample.Y <= 0 || sample.Z < 0 ||
				Math.Abs(sample.X + sample.Y + sample.Z - 1.0) > 1.0e-10 ||
				!double.IsFinite(sample.LogLuminance) || sample.LogLuminance <= previous)
				throw new InvalidDataException("Invalid thermal spectrum table record.");
			previous = sample.LogLuminance;
			entries[i] = sample;
		}
		var continuation = new double[9];
		for (int i = 0; i < continuation.Length; i++)
		{
			continuation[i] = reader.ReadDouble();
			// The nine coefficients are grouped by power of T_max/T, matching HotChannel: constant
			// terms for X, Y and Z must be positive, linear terms non-positive and quadratic terms
			// non-negative.
			if (!double.IsFinite(continuation[i]) || (i < 3 && continuation[i] <= 0) ||
				(i is >= 3 and < 6 && continuation[i] > 0) || (i >= 6 && continuation[i] < 0))
				throw new InvalidDataException("Invalid thermal continuation coefficient.");
		}
		return new ThermalSpectrumTable(entries, continuation);
	}

	internal ThermalSample Evaluate(double temperatureKelvin)
	{
		if (!double.IsFinite(temperatureKelvin) || temperatureKelvin <= 0)
			throw new ArgumentOutOfRangeException(nameof(temperatureKelvin));
		// Between 0 and 1 K the result is dark, with zero chromaticity rather than a normalized
		// triple.
		if (temperatureKelvin < MinimumKelvin)
			return new ThermalSample(0, 0, 0, double.NegativeInfinity);
		if (temperatureKelvin > MaximumKelvin)
		{
			// Above the table each channel is a quadratic in T_max/T; the
			// channels are normalized to chromaticity.
			double ratio = MaximumKelvin / temperatureKelvin;
			double hotX = HotChannel(0, ratio);
			double hotY = HotChannel(1, ratio);
			double hotZ = HotChannel(2, ratio);
			double hotSum = hotX + hotY + hotZ;
			// The luminance term equals ln(hotY · T / T_max).
			return new ThermalSample(hotX / hotSum, hotY / hotSum, hotZ / hotSum,
				Math.Log(hotY) + Math.Log(temperatureKelvin) - LogRange);
		}
		// Example: T = 1e4 K gives a log ratio of 0.5 and position 511.5, so rows 511 and 512 are
		// blended equally.
		double position = Math.Log(temperatureKelvin) / LogRange * (Count - 1);
		// Clamping keeps lower + 1 in range: T = 1e8 K gives position 1023, lower 1022 and t = 1,
		// which returns the last row.
		int lower = Math.Min((int)position, Count - 2);
		double t = position - lower;
		ThermalSample left = _entries[lower], right = _entries[lower + 1];
		return new ThermalSample(left.X + (right.X - left.X) * t, left.Y + (right.Y - left.Y) * t,
			left.Z + (right.Z - left.Z) * t, left.LogLuminance + (right.LogLuminance - left.LogLuminance) * t);
	}

	/// <summary>
	/// index selects the channel, and index + 3 and index + 6 hold that channel's linear and
	/// quadratic coefficients, evaluated in Horner form.
	/// </summary>
	private double HotChannel(int index, double ratio) =>
		_continuation[index] + ratio * (_continuation[index + 3] + ratio * _continuation[index + 6]);

	/// <summary>
	/// The 1024 table rows plus one continuation row per channel.
	/// </summary>
	internal const int GpuRows = Count + 3;

	internal void WriteGpuTable(Span<float4> destination)
	{
		if (destination.Length < GpuRows)
			throw new ArgumentOutOfRangeException(nameof(destination));
		for (int i = 0; i < Count; i++)
		{
			ThermalSample s = _entries[i];
			destination[i] = new float4((float)s.X, (float)s.Y, (float)s.Z, (float)s.LogLuminance);
		}
		// Continuation rows are transposed: each holds one channel's constant, linear and
		// quadratic coefficients, and the fourth component is unused.
		destination[Count] = new float4((float)_continuation[0], (float)_continuation[3], (float)_continuation[6], 0f);
		destination[Count + 1] = new float4((float)_continuation[1], (float)_continuation[4], (float)_continuation[7], 0f);
		destination[Count + 2] = new float4((float)_continuation[2], (float)_continuation[5], (float)_continuation[8], 0f);
	}
}
