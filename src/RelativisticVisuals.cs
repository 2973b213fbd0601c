/*
 * Checks the game assembly once and installs the render hooks only if its baseline matched;
 * otherwise it logs that visuals are disabled. Status reads the cached result, and Shutdown
 * uninstalls the hooks.
 */
namespace KSARS.Visuals;

using System;
using System.Reflection;

internal static class RelativisticVisuals
{
    private const string DisabledSuffix = "visuals disabled";

    private static RenderCompatibility.InspectionResult? s_baseline;

    internal static void InspectBaseline(Assembly gameAssembly)
    {
        // The result is cached even on a mismatch, so later calls never re-inspect or retry
        // installing.
        if (s_baseline is not null) return;
        s_baseline = RenderCompatibility.InspectAssembly(gameAssembly);
        if (!s_baseline.BaselineMatched)
        {
            System.Console.WriteLine("KSARS: " + s_baseline.Reason + "; " + DisabledSuffix);
            return;
        }
        RenderHooks.TryInstall(s_baseline);
        System.Console.WriteLine("KSARS: " + RenderHooks.Status);
    }

    internal static void Shutdown()
    {
        RenderHooks.Uninstall("mod unload");
    }

    internal static void DrawProbeGui() => RenderHooks.DrawProbeGui();

    /// <summary>
    /// Falls back to a not-evaluated message before InspectBaseline has run.
    /// </summary>
    internal static string Status => s_baseline is { } s
        ? (s.BaselineMatched ? RenderHooks.Status : "baseline incompatible (" + s.Reason + "); " + DisabledSuffix)
        : DisabledSuffix + ": baseline not evaluated";
}
