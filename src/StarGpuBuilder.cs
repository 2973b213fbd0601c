/*
 * Turns captured catalog entries into an array of 16-float records, one per entry and in the same
 * order. Each record holds direction, 0–1 RGB and flux integrated by StarFluxReference. When the
 * cache holds a fit for the colour, the record also gets its temperature and rest thermal sample.
 * Lookups may fit and store colours the cache has not seen before.
 */
using System;
using System.Collections.Generic;

namespace KSARS.Visuals;

/// <summary>
/// Pure native entries to 64-byte packed buffer assembler for the editable star
/// record.  This intentionally performs no renderer mutation.
/// </summary>
internal static class StarGpuBuilder
{
    /// <summary>
    /// Sixteen 4-byte floats, matching StarGpu's sixteen float fields.
    /// </summary>
    internal const int RecordBytes = 4 * 16;

    internal struct StarGpu
    {
        internal float DirectionX;
        internal float DirectionY;
        internal float DirectionZ;
        internal float Temperature;
        internal float ColorR;
        internal float ColorG;
        internal float ColorB;
        internal float Flux;
        internal float ThermalX;
        internal float ThermalY;
        internal float ThermalZ;
        internal float LogRestLuminance;
        internal float Scale01;
        /// <summary>
        /// Aux1–Aux3 are never assigned by Build and stay 0.
        /// </summary>
        internal float Aux1;
        internal float Aux2;
        internal float Aux3;
    }

    internal static StarGpu[] Build(IReadOnlyList<StarCatalog.Entry> entries, StarSpectralCache cache,
        out int fittedCount)
    {
        ArgumentNullException.ThrowIfNull(entries);
        ArgumentNullException.ThrowIfNull(cache);
        var result = new StarGpu[entries.Count];
        fittedCount = 0;
        for (int index = 0; index < entries.Count; index++)
        {
            var entry = entries[index];
            // Red is the low byte: 0x3080FF gives red 1.0, green 128/255 ≈ 0.502 and blue 48/255 ≈
            // 0.188.
            uint packedRgb = entry.PackedRgb & 0x00FF_FFFFu;
            float red = (packedRgb & 0xFFu) / 255.0f;
            float green = ((packedRgb >> 8) & 0xFFu) / 255.0f;
            float blue = ((packedRgb >> 16) & 0xFFu) / 255.0f;
            // The flux is integrated afresh for each entry, even when scales repeat.
            float flux = (float)StarFluxReference.Integrate(entry.Scale);
            // -1 means this catalog colour has no accepted fit.
            float temperature = -1;
            float thermalX = 0, thermalY = 0, thermalZ = 0, logRestLuminance = 0;
            // Unfitted and black colours keep Temperature −1 and zero thermal fields; fittedCount
            // counts only entries that have a model.
            if (cache.TryGet(packedRgb, out var model) && model != null)
            {
                var thermal = model.ThermalRest;
                var fit = model.Fit;
                temperature = (float)fit.TemperatureKelvin;
                thermalX = (float)thermal.X;
                thermalY = (float)thermal.Y;
                thermalZ = (float)thermal.Z;
                logRestLuminance = (float)thermal.LogLuminance;
                fittedCount++;
            }
            result[index] = new StarGpu
            {
                DirectionX = (float)entry.Direction.X,
                DirectionY = (float)entry.Direction.Y,
                DirectionZ = (float)entry.Direction.Z,
                Temperature = temperature,
                ColorR = red,
                ColorG = green,
                ColorB = blue,
                Flux = flux,
                ThermalX = thermalX,
                ThermalY = thermalY,
                ThermalZ = thermalZ,
                LogRestLuminance = logRestLuminance,
                Scale01 = entry.Scale / 255.0f
            };
        }
        return result;
    }
}
