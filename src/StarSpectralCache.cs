/*
 * Stores one fitted spectrum model per 24-bit catalog colour behind a single lock, which is also
 * held during fitting. On a miss, the colour is unpacked into 0–1 linear RGB and converted to XYZ.
 * StellarSpectrumModel then fits a temperature using a fitter that samples the thermal table.
 * Successful fits and black are stored; rejected colours are not, so they are refitted on every
 * later lookup.
 */
using System;
using System.Collections.Generic;

namespace KSARS.Visuals;

/// <summary>
/// Unique catalogue-colour fitting/evaluation cache.
/// </summary>
internal sealed class StarSpectralCache
{
    private readonly ThermalSpectrumTable _table;
    private readonly StellarTemperatureFitter _fitter;
    private readonly object _lock = new();
    private readonly Dictionary<uint, StellarSpectrumModel?> _models = new();
    private string? _failure;

    internal StarSpectralCache(ThermalSpectrumTable table)
    {
        _table = table ?? throw new ArgumentNullException(nameof(table));
        // The fitter sees the table only as a mapping from temperature to XYZ.
        _fitter = new StellarTemperatureFitter(temperature =>
        {
            var sample = table.Evaluate(temperature);
            return (sample.X, sample.Y, sample.Z);
        });
    }

    /// <summary>
    /// Counts every stored key, including the null entry for black; ModelCount counts only real
    /// models.
    /// </summary>
    internal int CachedColorCount { get { lock (_lock) return _models.Count; } }
    internal int ModelCount
    {
        get
        {
            lock (_lock)
            {
                int count = 0;
                foreach (var model in _models.Values) if (model != null) count++;
                return count;
            }
        }
    }
    internal string? Failure { get { lock (_lock) return _failure; } }

    internal bool TryGet(uint packedRgb, out StellarSpectrumModel? model)
    {
        uint rgb = packedRgb & 0x00FF_FFFFu;
        lock (_lock)
        {
            // A cached null answers false without refitting.
            if (_models.TryGetValue(rgb, out model)) return model != null;
            if (rgb == 0)
            {
                _models[rgb] = null;
                model = null;
                return false;
            }
            double red = (rgb & 0xFFu) / 255.0;
            double green = ((rgb >> 8) & 0xFFu) / 255.0;
            double blue = ((rgb >> 16) & 0xFFu) / 255.0;
            if (!SpectralColorSpace.TryLinearRgbToXyz(red, green, blue, out var xyz) ||
                !StellarSpectrumModel.TryCreate(_table, _fitter, xyz.Item1, xyz.Item2, xyz.Item3, out model))
            {
                // Only the latest rejection message is kept; earlier successful entries remain.
                _failure = $"spectral fit rejected catalog color 0x{rgb:x6}; cache retains prior entries";
                model = null;
                return false;
            }
            _models[rgb] = model;
            return true;
        }
    }

    internal string Describe()
    {
        lock (_lock)
        {
            int fitted = 0;
            foreach (var model in _models.Values) if (model != null) fitted++;
            string degradedSuffix = _failure == null ? "" : "; degraded: " + _failure;
            return $"{_models.Count} catalog color(s) -> {fitted} fitted model(s), linear Rec709/D65 prior, fitted not measured" + degradedSuffix;
        }
    }
}
