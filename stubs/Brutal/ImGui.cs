// Stand-in for the engine's Brutal.ImGuiApi: ImGui writes the frame as text lines (Frame) and answers widgets from Inputs, keyed by label.
using System.Globalization;
using Brutal.VulkanApi;

namespace Brutal.ImGuiApi;

[Flags] public enum ImGuiSliderFlags { AlwaysClamp = 0x10, Logarithmic = 0x20 }

public readonly record struct ImTextureRef(nint Id);

public static class ImGui
{
    // The host puts a widget's value (bool, number) under its full label; a Button is pressed when its label is present.
    public static readonly Dictionary<string, string> Inputs = new();
    // The host prints and clears it between frames.
    public static readonly List<string> Frame = new();
    static bool s_sameLine;

    static void Add(string line)
    {
        if (s_sameLine && Frame.Count > 0) Frame[^1] += "  " + line; else Frame.Add(line);
        s_sameLine = false;
    }
    static string Shown(string label) => label.StartsWith("##") ? label[2..] : label.Split("##")[0];
    static bool Take<T>(string label, Func<string, T> parse, ref T value)
    {
        if (!Inputs.TryGetValue(label, out var text)) return false;
        T given = parse(text);
        bool changed = !EqualityComparer<T>.Default.Equals(given, value);
        value = given;
        return changed;
    }

    public static void Text(string text) => Add(text);
    public static void SameLine() => s_sameLine = true;
    /// <summary>
    /// In Dear ImGui this sets the width of the next widget; this stub ignores the width, so no
    /// printed line depends on it.
    /// </summary>
    public static void SetNextItemWidth(float width) { }
    public static bool Button(string label)
    {
        Add($"[{Shown(label)}]");
        return Inputs.ContainsKey(label);
    }
    public static bool Checkbox(string label, ref bool value)
    {
        bool changed = Take(label, bool.Parse, ref value);
        Add($"[{(value ? "x" : " ")}] {Shown(label)}");
        return changed;
    }
    public static bool SliderFloat(string label, ref float value, float min, float max, string? format, ImGuiSliderFlags flags)
    {
        bool changed = Take(label, s => float.Parse(s, CultureInfo.InvariantCulture), ref value);
        if (changed && flags.HasFlag(ImGuiSliderFlags.AlwaysClamp)) value = Math.Clamp(value, min, max);
        Add(FormattableString.Invariant($"{Shown(label)}: {value}"));
        return changed;
    }
    public static bool InputDouble(string label, ref double value, double step, double stepFast, string? format)
    {
        bool changed = Take(label, s => double.Parse(s, CultureInfo.InvariantCulture), ref value);
        Add(FormattableString.Invariant($"{Shown(label)}: {value:R}"));
        return changed;
    }
    public static bool SliderInt(string label, ref int value, int min, int max)
    {
        bool changed = Take(label, s => int.Parse(s, CultureInfo.InvariantCulture), ref value);
        Add(FormattableString.Invariant($"{Shown(label)}: {value}"));
        return changed;
    }
    public static void Image(ImTextureRef texture, Brutal.Numerics.float2 size) => Add(FormattableString.Invariant($"[image {texture.Id} {size.X}x{size.Y}]"));
}

// Hands out a fresh id per registered texture.
public sealed class ImGuiBackendVulkanImpl
{
    public ImTextureRef AddTexture(VkSampler sampler, VkImageView view, VkImageLayout layout) => new(Vk.NewHandle());
    public void RemoveTexture(ImTextureRef texture) { }
}
