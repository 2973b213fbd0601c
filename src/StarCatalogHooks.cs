/*
 * Hooks star loading so every star passed to the technique's AddStar during a load is also
 * recorded into StarCatalog, while the native call still runs. TryInstall loads the thermal table,
 * finds the loader and its single AddStar call by reflection, and compiles a delegate that invokes
 * AddStar. Only then does it patch the loader with three hooks: a prefix that opens a capture
 * scope, a transpiler that swaps the AddStar call for CaptureAddStar, and a finalizer that closes
 * the scope and warms the spectral cache. The transpiler reads fields PrepareCapture sets, so that
 * order is required. All state is static, and hook faults are caught and logged once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using Brutal.Numerics;
using HarmonyLib;
using KSA;

namespace KSARS.Visuals;

internal static class StarCatalogHooks
{
    private static MethodBase? s_loader;
    private static MethodInfo? s_addStar;
    private static MethodInfo? s_wrapper;
    /// <summary>
    /// Compiled at install by PrepareCapture; CaptureAddStar calls it first so the real AddStar
    /// still runs for every redirected call.
    /// </summary>
    private static Action<object, float3, float, byte, byte4>? s_nativeAddStar;
    private static ThermalSpectrumTable? s_table;
    private static StarSpectralCache? s_cache;
    private static bool s_installed;
    /// <summary>
    /// Latch set by the first LogFault so later faults neither overwrite s_status nor print again;
    /// only ResetState clears it, and TryInstall's rollback does not.
    /// </summary>
    private static bool s_faultLogged;
    private static string s_status = "";

    internal static string Status
    {
        get
        {
            // Parts are joined with " | " only when something precedes them; for example, an empty
            // s_status while installed yields just the catalog description.
            string status = s_status;
            if (s_installed)
                status += (status.Length == 0 ? "" : " | ") + StarCatalog.Describe();
            var cache = s_cache;
            if (cache != null)
                status += (status.Length == 0 ? "" : " | ") + "spectral cache: " + cache.Describe();
            return status;
        }
    }

    internal static bool Installed => s_installed;
    internal static ThermalSpectrumTable? Table => s_table;
    internal static StarSpectralCache? Cache => s_cache;

    internal static bool TryInstall(Harmony harmony)
    {
        // A second call returns true without doing anything, so the loader is never patched twice.
        if (s_installed) return true;
        s_status = "";
        ThermalSpectrumTable table;
        // Only I/O, data-format and argument failures become a disabled status; any other
        // exception from loading the table propagates to the caller.
        try { table = ThermalSpectrumTable.LoadEmbedded(); }
        catch (Exception ex) when (ex is IOException or InvalidDataException or ArgumentException)
        {
            s_status = "star catalog capture disabled: thermal table v2 unusable (" + ex.GetType().Name + ": " + ex.Message + ")";
            Console.WriteLine("KSARS: " + s_status);
            return false;
        }
        // Set only once resolution succeeds, so rollback unpatches only when the loader was
        // actually found.
        MethodBase? target = null;
        try
        {
            var (loader, addStar) = ResolveTargets();
            target = loader;
            // Must run before Patch, because Harmony runs the transpiler during patching and the
            // transpiler throws if s_addStar or s_wrapper is still null.
            PrepareCapture(addStar);
            var cache = new StarSpectralCache(table);
            var prefix = typeof(StarCatalogHooks).GetMethod(nameof(LoadStarBinariesPrefix), BindingFlags.Static | BindingFlags.NonPublic)!;
            var finalizer = typeof(StarCatalogHooks).GetMethod(nameof(LoadStarBinariesFinalizer), BindingFlags.Static | BindingFlags.NonPublic)!;
            var transpiler = typeof(StarCatalogHooks).GetMethod(nameof(TranspileLoadStarBinaries), BindingFlags.Static | BindingFlags.NonPublic)!;
            // If the transpiler throws, Patch fails and the catch below rolls back.
            harmony.Patch(loader, prefix: new HarmonyMethod(prefix), transpiler: new HarmonyMethod(transpiler), finalizer: new HarmonyMethod(finalizer));
            // Assigned only after Patch succeeds, so a failed install leaves Installed false.
            s_loader = loader;
            s_table = table;
            s_cache = cache;
            s_installed = true;
            s_status = "star catalog capture installed: raw direction/scale/RGB records only; thermal table v2 ready; no spectral transform active";
            return true;
        }
        catch (Exception ex)
        {
            bool rollbackUncertain = false;
            string rollback = "";
            if (target != null)
            {
                // Removes every kind of patch placed on the loader under the "KSARS.Visuals" owner
                // id.
                try { harmony.Unpatch(target, HarmonyPatchType.All, "KSARS.Visuals"); }
                catch (Exception rollbackFault)
                {
                    rollbackUncertain = true;
                    rollback = "; rollback failed: " + rollbackFault.GetType().Name + ": " + rollbackFault.Message + "; capture state preserved";
                }
            }
            // If unpatching failed, the hooks may still be live and read these fields, so they are
            // kept. Otherwise everything PrepareCapture set is undone too.
            if (!rollbackUncertain)
            {
                s_loader = null;
                s_addStar = null;
                s_wrapper = null;
                s_nativeAddStar = null;
                s_table = null;
                s_cache = null;
                s_installed = false;
                StarCatalog.Reset();
            }
            s_status = "star catalog capture disabled: " + ex.GetType().Name + ": " + ex.Message + rollback;
            Console.WriteLine("KSARS: " + s_status);
            return false;
        }
    }

    private static (MethodBase, MethodInfo) ResolveTargets()
    {
        // GetMethod by name alone throws AmbiguousMatchException if overloads exist; TryInstall's
        // general catch turns that into a disabled status.
        var loader = typeof(Mod).GetMethod(
            "LoadStarBinaries",
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            ?? throw new InvalidOperationException("star catalog unsupported: KSA.Mod::LoadStarBinaries(InstancedStarTechnique) signature changed");
        var loaderParameters = loader.GetParameters();
        // The pattern also binds technique, the parameter's type, which is used below to recognise
        // AddStar calls in that type's hierarchy.
        if (loader.ReturnType != typeof(void)
            || loaderParameters.Length != 1
            || loaderParameters[0].ParameterType is not { IsValueType: false } technique
            || technique.Name != "InstancedStarTechnique")
            throw new InvalidOperationException("star catalog unsupported: KSA.Mod::LoadStarBinaries(InstancedStarTechnique) signature changed");

        IReadOnlyList<CodeInstruction> instructions;
        try { instructions = PatchProcessor.GetOriginalInstructions(loader); }
        catch (Exception ex) { throw new InvalidOperationException("star catalog unsupported: LoadStarBinaries original instructions unreadable (" + ex.GetType().Name + ": " + ex.Message + ")", ex); }
        int anchors = 0;
        MethodInfo? addStar = null;
        foreach (var instruction in instructions)
        {
            // Scans the unpatched IL for call or callvirt to a method named AddStar whose
            // declaring type is the technique type, a base of it, or derived from it.
            if ((instruction.opcode != OpCodes.Call && instruction.opcode != OpCodes.Callvirt) || instruction.operand is not MethodInfo method || method.Name != "AddStar") continue;
            var declaring = method.DeclaringType;
            if (declaring == null || (!declaring.IsAssignableFrom(technique) && !technique.IsAssignableFrom(declaring))) continue;
            anchors++;
            addStar = method;
        }
        // Exactly one such call is required; zero or two calls give a message such as "AddStar=2"
        // and installation is refused.
        if (anchors != 1 || addStar == null)
            throw new InvalidOperationException($"star catalog unsupported: LoadStarBinaries anchors changed (AddStar={anchors})");
        if (addStar.ReturnType != typeof(void) || !ParametersAre(addStar, typeof(float3), typeof(float), typeof(byte), typeof(byte4)))
            throw new InvalidOperationException($"star catalog unsupported: {addStar.DeclaringType?.FullName}::AddStar signature {DescribeSignature(addStar)} changed");
        return (loader, addStar);
    }

    private static string DescribeSignature(MethodInfo method) =>
        $"{method.ReturnType.Name} {method.Name}({string.Join(", ", method.GetParameters().Select(p => p.ParameterType.Name))})";

    /// <summary>
    /// Checks that CaptureAddStar has AddStar's parameters with a leading object. The transpiler
    /// substitutes it in place, so the receiver already on the IL stack becomes that first
    /// argument.
    /// </summary>
    private static void PrepareCapture(MethodInfo addStar)
    {
        var wrapper = typeof(StarCatalogHooks).GetMethod(nameof(CaptureAddStar), BindingFlags.Static | BindingFlags.NonPublic);
        if (wrapper == null || wrapper.ReturnType != typeof(void) || !ParametersAre(wrapper, typeof(object), typeof(float3), typeof(float), typeof(byte), typeof(byte4)))
            throw new InvalidOperationException("star catalog unsupported: capture wrapper missing or mismatched");
        var technique = Expression.Parameter(typeof(object), "technique");
        var direction = Expression.Parameter(typeof(float3), "direction");
        var inverseParsecs = Expression.Parameter(typeof(float), "inverseParsecs");
        var scale = Expression.Parameter(typeof(byte), "scale");
        var color = Expression.Parameter(typeof(byte4), "color");
        // The object parameter is cast back to AddStar's declaring type so the instance method can
        // be invoked; compiling once avoids a reflection call per star.
        var call = Expression.Call(Expression.Convert(technique, addStar.DeclaringType!), addStar, direction, inverseParsecs, scale, color);
        s_nativeAddStar = Expression.Lambda<Action<object, float3, float, byte, byte4>>(call, technique, direction, inverseParsecs, scale, color).Compile();
        s_addStar = addStar;
        s_wrapper = wrapper;
    }

    /// <summary>
    /// Types must match exactly and in order; a different parameter count also fails.
    /// </summary>
    private static bool ParametersAre(MethodInfo method, params System.Type[] expected) =>
        method.GetParameters().Select(p => p.ParameterType).SequenceEqual(expected);

    /// <summary>
    /// By Harmony's naming, __instance is the loader's receiver and __0 its technique argument, and
    /// __state is handed on to the finalizer. A fault here leaves __state null and loading
    /// continues.
    /// </summary>
    private static void LoadStarBinariesPrefix(object __instance, object __0, out StarCatalog.CaptureScope? __state)
    {
        __state = null;
        try { __state = StarCatalog.Begin(__instance, __0); }
        catch (Exception ex) { LogFault("prefix", ex); }
    }

    /// <summary>
    /// Harmony runs this whether or not the loader threw; returning __exception unchanged keeps the
    /// original exception propagating.
    /// </summary>
    private static Exception? LoadStarBinariesFinalizer(Exception? __exception, StarCatalog.CaptureScope? __state)
    {
        try
        {
            // When the scope completes, each captured colour goes through the cache once so fits
            // exist before anything reads them; the TryGet result is ignored.
            if (StarCatalog.Complete(__state, __exception == null))
            {
                if (__state != null && s_cache is { } cache)
                    foreach (var entry in __state.Entries) cache.TryGet(entry.PackedRgb, out _);
                Console.WriteLine("KSARS: " + Status);
            }
        }
        catch (Exception ex) { LogFault("finalizer", ex); }
        return __exception;
    }

    private static void CaptureAddStar(object technique, float3 direction, float inverseParsecs, byte scale, byte4 color)
    {
        // The native call comes first and sits outside the try, so the star is always added even
        // if capture fails.
        s_nativeAddStar!(technique, direction, inverseParsecs, scale, color);
        StarCatalog.CaptureScope? scope = null;
        try
        {
            scope = StarCatalog.Current;
            // Records only while a scope is open, and only for the same technique object the scope
            // was begun with.
            if (scope == null || !ReferenceEquals(scope.Technique, technique)) return;
            // Reinterprets the four colour bytes as one uint and keeps the low 24 bits, dropping
            // the fourth byte; other code reads bits 0–7 as red.
            uint packed = Unsafe.As<byte4, uint>(ref color) & 0x00FF_FFFFu;
            scope.Add(new OpticalVector(direction.X, direction.Y, direction.Z), scale, packed);
        }
        catch (Exception ex)
        {
            // Flags the open scope as failed before logging.
            if (scope != null) scope.Failed = true;
            LogFault("capture", ex);
        }
    }

    internal static IEnumerable<CodeInstruction> TranspileLoadStarBinaries(IEnumerable<CodeInstruction> instructions)
    {
        if (s_addStar == null || s_wrapper == null)
            throw new InvalidOperationException("star catalog transpiler invoked before capture preparation");
        var code = instructions.ToList();
        int target = -1;
        int anchors = 0;
        for (int i = 0; i < code.Count; i++)
        {
            // Matches the exact MethodInfo found by ResolveTargets, not just the name.
            if ((code[i].opcode != OpCodes.Call && code[i].opcode != OpCodes.Callvirt) || code[i].operand is not MethodInfo method || !method.Equals(s_addStar)) continue;
            anchors++;
            target = i;
        }
        if (anchors != 1)
            throw new InvalidOperationException($"star catalog unsupported: LoadStarBinaries AddStar anchor count {anchors}");
        // A static call to the wrapper consumes the same stack as the instance AddStar call,
        // receiver included.
        var replacement = new CodeInstruction(OpCodes.Call, s_wrapper);
        // Labels and exception-block markers move to the replacement, so branches to the call and
        // try-region boundaries stay valid.
        replacement.labels.AddRange(code[target].labels);
        replacement.blocks.AddRange(code[target].blocks);
        code[target] = replacement;
        return code;
    }

    /// <summary>
    /// Clears every field, the fault latch and the catalog, but does not unpatch the loader.
    /// </summary>
    internal static void ResetState()
    {
        s_loader = null;
        s_addStar = null;
        s_wrapper = null;
        s_nativeAddStar = null;
        s_table = null;
        s_cache = null;
        s_installed = false;
        s_faultLogged = false;
        s_status = "";
        StarCatalog.Reset();
    }

    /// <summary>
    /// Records only the first fault. The status says the native loader is unaffected because the
    /// calling hooks catch their own exceptions.
    /// </summary>
    private static void LogFault(string phase, Exception ex)
    {
        if (s_faultLogged) return;
        s_faultLogged = true;
        s_status = "star catalog capture degraded: " + phase + " fault (" + ex.GetType().Name + ": " + ex.Message + "); native loader unaffected";
        Console.WriteLine("KSARS: " + s_status);
    }
}
