/*
 * Patches four points in a native renderer's startup and shutdown through Harmony, but only after
 * a reflected member map shows every required member with the expected kind. Three startup hooks
 * copy static native fields into snapshot fields, and each records its stage number (1, 2, 3) in a
 * shared list. When the program constructor finishes, ValidateStartup checks that list and the
 * snapshots against fixed baseline counts, and a failed check removes every patch. Optional probes
 * are patched through the same Harmony instance, each gated by an environment variable, and each
 * failure is appended to a status string. Uninstall, called at disposal or after a failed check,
 * removes all patches under the owner id and resets the shared state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace KSARS.Visuals;

internal static class RenderHooks
{
    /// <summary>
    /// Harmony owner id. Patches applied through the Harmony instance built from it carry this id,
    /// and UnpatchAll and Unpatch remove them by this id, including the optional probes' patches.
    /// </summary>
    internal const string OwnerId = "KSARS.Visuals";

    /// <summary>
    /// Joins up to three parts with " | ": the base status, then the probe status if a probe
    /// delegate is bound, then the catalog status if it is non-empty. For example, base "A", probe
    /// "B" and catalog "C" give "A | B | C", and with no probe and an empty catalog the result is
    /// just "A".
    /// </summary>
    internal static string Status
    {
        get
        {
            var catalogStatus = string.Empty;
            // The catalog status is read inside a guard, so an exception from the catalog side
            // drops only the suffix and never breaks the whole status read.
            try
            {
                catalogStatus = StarCatalogHooks.Status;
            }
            catch (Exception)
            {
                catalogStatus = string.Empty;
            }
            var suffix = catalogStatus.Length == 0
                ? string.Empty
                : " | " + catalogStatus;
            if (s_probeStatus == null)
            {
                return s_status + suffix;
            }
            try
            {
                // An exception thrown by the bound probe delegate replaces only its segment with
                // fixed text, and the base and catalog parts still appear.
                return s_status + " | " + s_probeStatus() + suffix;
            }
            catch (Exception)
            {
                return s_status + " | source probe status unavailable" + suffix;
            }
        }
    }

    /// <summary>
    /// Forwards to the coordinator's GUI delegate bound in ResolveProbeCoordinator, and does
    /// nothing while it is unbound. Every exception is swallowed on each call, so a failing GUI
    /// never escapes into the caller's frame.
    /// </summary>
    internal static void DrawProbeGui()
    {
        if (s_probeGui == null)
        {
            return;
        }
        try
        {
            s_probeGui();
        }
        catch (Exception ex)
        {
            // Logs only the first failure. The flag is cleared again by Uninstall and by the
            // source-probe rollback, so a reinstalled probe can report its own first failure.
            if (!s_probeGuiFailed)
            {
                s_probeGuiFailed = true;
                Console.WriteLine(
                    $"KSARS: source probe gui failed ({ex.GetType().Name}: {ex.Message})");
            }
        }
    }

    /// <summary>
    /// Returns false when the baseline check, the member map or the pool capacity getter fails. It
    /// returns true when already installed, and also after the core patches succeed even if some
    /// optional probes failed. The requirement checks run before the already-installed check, so a
    /// later call with a mismatched inspection removes the patches already in place.
    /// </summary>
    internal static bool TryInstall(RenderCompatibility.InspectionResult inspection)
    {
        if (!inspection.BaselineMatched)
        {
            return FailInstallRequirement(
                "startup probe not installed: renderer baseline incompatible; visuals disabled");
        }
        // Each TryMember both looks the key up and checks the member's kind, so a method stored
        // under a field key fails. The || chain stops at the first miss, and nothing is cached
        // until every member is present.
        var members = inspection.Members;
        if (!TryMember(members, "KSA.GlobalShaderBindings::CreateDescriptors",
                out MethodBase createDescriptors) ||
            !TryMember(members, "KSA.ViewportRegistry::SealAllocation",
                out MethodBase sealAllocation) ||
            !TryMember(members, "KSA.Program::.ctor",
                out MethodBase programConstructor) ||
            !TryMember(members, "KSA.Program::Dispose",
                out MethodBase programDispose) ||
            !TryMember(members, "KSA.ViewportRegistry::_views",
                out FieldInfo viewsField) ||
            !TryMember(members, "KSA.ViewportRegistry::_nextViewportId",
                out FieldInfo nextViewportIdField) ||
            !TryMember(members, "KSA.ViewportRegistry::_allocationSealed",
                out FieldInfo allocationSealedField) ||
            !TryMember(members, "KSA.ViewportRegistry::ShaderIndexPool",
                out FieldInfo shaderIndexPoolField) ||
            !TryMember(members, "KSA.ViewportRegistry::DisposalBuffer",
                out FieldInfo disposalBufferField) ||
            !TryMember(members, "KSA.GlobalShaderBindings::_descriptorSets",
                out FieldInfo descriptorSetsField) ||
            !TryMember(members, "KSA.GlobalShaderBindings::_frameCount",
                out FieldInfo frameCountField) ||
            !TryMember(members, "KSA.Program::_cameraData",
                out FieldInfo cameraDataField) ||
            !TryMember(members, "KSA.Program::_lightingData",
                out FieldInfo lightingDataField) ||
            !TryMember(members, "KSA.Program::_celestialData",
                out FieldInfo celestialDataField) ||
            !TryMember(members, "KSA.Program::_vesselData",
                out FieldInfo vesselDataField) ||
            !TryMember(members, "KSA.IViewport::get_ShaderSlot",
                out MethodInfo shaderSlotGetter))
        {
            return FailInstallRequirement(
                "startup probe not installed: required member mapping incomplete; visuals disabled");
        }

        // The capacity getter is looked up on the pool field's declared type with DeclaredOnly, so
        // an inherited Capacity does not qualify. It must be a parameterless getter returning int,
        // because PoolCapacity reads its result as an int.
        var poolType = shaderIndexPoolField.FieldType;
        var poolCapacityGetter = poolType.GetMethod(
            "get_Capacity",
            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
        if (poolCapacityGetter == null ||
            poolCapacityGetter.ReturnType != typeof(int) ||
            poolCapacityGetter.GetParameters().Length != 0)
        {
            return FailInstallRequirement(
                "startup probe not installed: required member mapping incomplete; visuals disabled");
        }
        // An existing install is kept as it is: this return comes before the cached fields are
        // overwritten or any second patch is applied.
        if (s_harmony != null)
        {
            return true;
        }

        // The hooks read these cached members as soon as a patched method runs, so they must be
        // set before the Patch calls below.
        s_viewsField = viewsField;
        s_nextViewportIdField = nextViewportIdField;
        s_allocationSealedField = allocationSealedField;
        s_shaderIndexPoolField = shaderIndexPoolField;
        s_disposalBufferField = disposalBufferField;
        s_descriptorSetsField = descriptorSetsField;
        s_frameCountField = frameCountField;
        s_cameraDataField = cameraDataField;
        s_lightingDataField = lightingDataField;
        s_celestialDataField = celestialDataField;
        s_vesselDataField = vesselDataField;
        s_poolCapacityGetter = poolCapacityGetter;
        s_shaderSlotGetter = shaderSlotGetter;

        // The three exception types caught below route to InstallFailed, which removes whatever
        // subset of these four patches this instance had already applied.
        var harmony = new Harmony(OwnerId);
        try
        {
            harmony.Patch(createDescriptors, prefix: Hook(nameof(OnCreateDescriptors)));
            harmony.Patch(sealAllocation, prefix: Hook(nameof(OnSealAllocation)));
            harmony.Patch(programConstructor, postfix: Hook(nameof(OnProgramConstructed)));
            harmony.Patch(programDispose, prefix: Hook(nameof(OnProgramDisposing)));
        }
        catch (HarmonyException ex)
        {
            return InstallFailed(harmony, ex);
        }
        catch (ArgumentException ex)
        {
            return InstallFailed(harmony, ex);
        }
        catch (InvalidOperationException ex)
        {
            return InstallFailed(harmony, ex);
        }

        // This assignment is the installed flag that Uninstall, FailInstallRequirement and the
        // early return above all test. It is reached only after all four core patches succeeded.
        s_harmony = harmony;
        s_status = "startup probe installed; observing allocation boundaries; visuals disabled";
        // Each optional block is skipped only when its variable is exactly "0", so an unset
        // variable enables it. This block adds the source probe and then the star catalog hooks.
        if (Environment.GetEnvironmentVariable("KSARS_ATLAS_PROBE") != "0")
        {
            // These are declared outside the try so that the catch can tell which targets were
            // resolved and roll back each of them.
            MethodBase renderGame = null;
            MethodBase rebuildRenderer = null;
            MethodBase nativeDistanceData = null;
            try
            {
                var sourceTranspiler = ResolveProbeCoordinator(
                    members, out renderGame, out rebuildRenderer,
                    out var rebuildPostfix, out nativeDistanceData,
                    out var distanceDataTranspiler);
                // Patches are applied only when all four pieces resolved. Otherwise
                // ResolveProbeCoordinator has already appended its reason to the status and
                // nothing is patched here.
                if (sourceTranspiler != null && renderGame != null &&
                    rebuildRenderer != null && rebuildPostfix != null)
                {
                    harmony.Patch(renderGame, transpiler: new HarmonyMethod(sourceTranspiler));
                    harmony.Patch(rebuildRenderer, postfix: new HarmonyMethod(rebuildPostfix));
                    // The distance-data pair is non-null only when the tiny-body option is on and
                    // its target and transpiler both resolved. Without it, the status records that
                    // the probe ran without the omission filter.
                    if (nativeDistanceData != null && distanceDataTranspiler != null)
                    {
                        harmony.Patch(nativeDistanceData,
                            transpiler: new HarmonyMethod(distanceDataTranspiler));
                        s_status += "; source probe installed with verified rebuild-idle retirement boundary and main-view tiny-body omission filter";
                    }
                    else
                    {
                        s_status += "; source probe installed with verified rebuild-idle retirement boundary";
                    }
                }
            }
            catch (Exception ex)
            {
                // Rollback is attempted for every resolved target, even one that may not have been
                // patched yet, since an exception can come from PrepareProbe before any Patch
                // call. Each unpatch has its own catch, so one failure is appended to the status
                // and the remaining rollbacks still run.
                if (renderGame != null)
                {
                    try
                    {
                        harmony.Unpatch(renderGame, HarmonyPatchType.Transpiler, OwnerId);
                    }
                    catch (Exception rollback)
                    {
                        s_status = s_status + "; source probe rollback failed: " +
                            rollback.GetType().Name + ": " + rollback.Message;
                    }
                }
                if (rebuildRenderer != null)
                {
                    try
                    {
                        harmony.Unpatch(rebuildRenderer, HarmonyPatchType.Postfix, OwnerId);
                    }
                    catch (Exception rollback)
                    {
                        s_status = s_status + "; rebuild boundary rollback failed: " +
                            rollback.GetType().Name + ": " + rollback.Message;
                    }
                }
                if (nativeDistanceData != null)
                {
                    try
                    {
                        harmony.Unpatch(nativeDistanceData,
                            HarmonyPatchType.Transpiler, OwnerId);
                    }
                    catch (Exception rollback)
                    {
                        s_status = s_status + "; tiny-body data rollback failed: " +
                            rollback.GetType().Name + ": " + rollback.Message;
                    }
                }
                // The coordinator's shutdown runs before its delegates are cleared. Clearing them
                // then stops Status and DrawProbeGui from calling into a disabled probe.
                try
                {
                    s_probeCleanup?.Invoke();
                }
                catch (Exception cleanup)
                {
                    s_status = s_status + "; source probe cleanup failed: " +
                        cleanup.GetType().Name + ": " + cleanup.Message;
                }
                s_probeCleanup = null;
                s_probeStatus = null;
                s_probeGui = null;
                s_probeGuiFailed = false;
                // PrepareProbe is called through MethodInfo.Invoke, which wraps its exceptions.
                // Unwrapping makes the status name the coordinator's own exception, and the
                // wrapper is used only if it has no inner exception.
                var cause = ex is TargetInvocationException target
                    ? target.InnerException ?? ex
                    : ex;
                s_status = s_status + "; source probe disabled: " +
                    cause.GetType().Name + ": " + cause.Message;
                Console.WriteLine("KSARS: " + s_status);
            }
            // The catalog install is attempted even when the source probe was disabled above. If
            // it fails, the catalog state is reset and the reason is appended.
            try
            {
                StarCatalogHooks.TryInstall(harmony);
            }
            catch (Exception ex)
            {
                ResetCatalogStateIfLoaded();
                s_status = s_status + "; star catalog capture disabled: " +
                    ex.GetType().Name + ": " + ex.Message;
                Console.WriteLine("KSARS: " + s_status);
            }
        }
        // The Installed guard keeps the catalog hooks from being patched twice when the atlas
        // block above already installed them. The star probe itself is then installed into the
        // same Harmony instance.
        if (Environment.GetEnvironmentVariable("KSARS_STAR_PROBE") != "0")
        {
            try
            {
                if (!StarCatalogHooks.Installed)
                {
                    StarCatalogHooks.TryInstall(harmony);
                }
                RelativisticSpaceRenderer.TryInstallStarProbe(harmony, members);
            }
            catch (Exception ex)
            {
                // Each optional probe fails on its own: only that probe's state is reset, its
                // reason is appended, and the remaining probes are still attempted.
                ResetStarProbeStateIfLoaded();
                s_status += $"; star probe disabled: {ex.GetType().Name}: {ex.Message}; native stars retained";
                Console.WriteLine("KSARS: " + s_status);
            }
        }
        // Installed with the same reflected member map that was used for the core hooks.
        if (Environment.GetEnvironmentVariable("KSARS_MILKYWAY_PROBE") != "0")
        {
            try
            {
                RelativisticSpaceRenderer.TryInstallMilkyWayProbe(
                    harmony, members);
            }
            catch (Exception ex)
            {
                ResetMilkyWayProbeStateIfLoaded();
                s_status +=
                    $"; milky way probe disabled: {ex.GetType().Name}: {ex.Message}; native milky way retained";
                Console.WriteLine("KSARS: " + s_status);
            }
        }
        // The lighting probe follows the same pattern, and a failure here does not undo the star
        // or milky way probes.
        if (Environment.GetEnvironmentVariable("KSARS_LIGHTING_PROBE") != "0")
        {
            try
            {
                RelativisticSpaceRenderer.TryInstallLightingProbe(
                    harmony, members);
            }
            catch (Exception ex)
            {
                ResetLightingProbeStateIfLoaded();
                s_status +=
                    $"; vessel lighting probe disabled: {ex.GetType().Name}: {ex.Message}; native vessel lighting retained";
                Console.WriteLine("KSARS: " + s_status);
            }
        }
        // This is the only optional probe installed without the member map.
        if (Environment.GetEnvironmentVariable("KSARS_SHADOW_PROBE") != "0")
        {
            try
            {
                RelativisticSpaceRenderer.TryInstallVesselShadowProbe(harmony);
            }
            catch (Exception ex)
            {
                ResetVesselShadowProbeStateIfLoaded();
                s_status +=
                    $"; vessel shadow probe disabled: {ex.GetType().Name}: {ex.Message}; native cascaded shadows retained";
                Console.WriteLine("KSARS: " + s_status);
            }
        }
        if (Environment.GetEnvironmentVariable("KSARS_MEDIA_PROBE") != "0")
        {
            try
            {
                RelativisticSpaceRenderer.TryInstallMediaProbe(harmony, members);
            }
            catch (Exception ex)
            {
                ResetMediaProbeStateIfLoaded();
                s_status +=
                    $"; media probe disabled: {ex.GetType().Name}: {ex.Message}; native body positions retained";
                Console.WriteLine("KSARS: " + s_status);
            }
        }
        // Optional probe failures do not change this result; they show up only in Status and the
        // console log.
        return true;
    }

    /// <summary>
    /// Does nothing when nothing is installed. The coordinator's shutdown runs while the patches
    /// are still in place, then every patch under the owner id is removed and the snapshots are
    /// reset. The boundary text is embedded in the final status, for example "startup probe
    /// uninstalled at program teardown; visuals disabled".
    /// </summary>
    internal static void Uninstall(string boundary)
    {
        if (s_harmony == null)
        {
            return;
        }
        try
        {
            s_probeCleanup?.Invoke();
        }
        catch (Exception ex)
        {
            Console.WriteLine(
                $"KSARS: source probe cleanup failed ({ex.GetType().Name}: {ex.Message})");
        }
        s_probeCleanup = null;
        s_probeStatus = null;
        s_probeGui = null;
        s_probeGuiFailed = false;
        // This removes the optional probes' patches too, because all of them were applied through
        // this same Harmony instance.
        s_harmony.UnpatchAll(OwnerId);
        s_harmony = null;
        // Resets the snapshots to values that fail validation, clears the cached reflection
        // members, and resets each optional probe's state.
        ResetState();
        s_status = "startup probe uninstalled at " + boundary + "; visuals disabled";
        Console.WriteLine("KSARS: " + s_status);
    }

    /// <summary>
    /// The new status is written after Uninstall, so the requirement message replaces the
    /// "uninstalled at" text.
    /// </summary>
    private static bool FailInstallRequirement(string status)
    {
        // A present Harmony object means patches were installed. A
        // requirement mismatch after that point must retire them
        // before reporting visuals disabled.
        if (s_harmony != null)
        {
            Uninstall("failed probe re-validation");
        }
        s_status = status;
        return false;
    }

    /// <summary>
    /// Called before s_harmony is assigned. Only the local instance's partial patches are removed,
    /// and the installed flag stays null so a later TryInstall can try again.
    /// </summary>
    private static bool InstallFailed(Harmony harmony, Exception ex)
    {
        harmony.UnpatchAll(OwnerId);
        ResetState();
        s_status =
            $"startup probe disabled: patch installation failed ({ex.GetType().Name}: {ex.Message}); visuals disabled";
        Console.WriteLine("KSARS: " + s_status);
        return false;
    }

    /// <summary>
    /// Finds the coordinator type in this assembly by name and checks the exact signature of every
    /// method it needs. Only after all checks pass does it run PrepareProbe, fill the out values
    /// and bind the delegates. On any failure it returns null, leaves the patch targets null, and
    /// appends one reason to s_status.
    /// </summary>
    private static MethodInfo ResolveProbeCoordinator(
        IReadOnlyDictionary<string, MemberInfo> members,
        out MethodBase renderGame,
        out MethodBase rebuildRenderer,
        out MethodInfo rebuildPostfix,
        out MethodBase nativeDistanceData,
        out MethodInfo distanceDataTranspiler)
    {
        renderGame = null;
        rebuildRenderer = null;
        rebuildPostfix = null;
        nativeDistanceData = null;
        distanceDataTranspiler = null;
        // Clearing the delegates first means an earlier successful call can leave no stale
        // bindings behind when this call fails.
        s_probeCleanup = null;
        s_probeStatus = null;
        s_probeGui = null;
        // The target must be a MethodInfo declared directly on KSA.Program. A constructor, or a
        // member inherited from another type, fails this check.
        if (!TryMember(members, "KSA.Program::RenderGame",
                out MethodBase renderGameMember) ||
            renderGameMember is not MethodInfo renderGameMethod ||
            renderGameMethod.DeclaringType?.FullName != "KSA.Program")
        {
            s_status += "; source probe disabled: KSA.Program::RenderGame member mapping missing";
            return null;
        }
        if (!TryMember(members, "KSA.Program::RebuildRenderer",
                out MethodBase rebuildMember) ||
            rebuildMember is not MethodInfo rebuildMethod ||
            rebuildMethod.DeclaringType?.FullName != "KSA.Program")
        {
            s_status += "; source probe disabled: KSA.Program::RebuildRenderer member mapping missing";
            return null;
        }
        renderGame = renderGameMethod;
        rebuildRenderer = rebuildMethod;

        // When this variable is "0", the distance-data transpiler becomes optional, and a missing
        // one no longer disables the whole source probe.
        var includeTinyBody =
            Environment.GetEnvironmentVariable("KSARS_ATLAS_MAIN_PROBE") != "0";
        // Because throwOnError is false, a missing type gives null, and each GetMethod below
        // short-circuits to null and falls into the mismatch branch.
        var coordinatorType =
            typeof(RenderHooks).Assembly.GetType(
                "KSARS.Visuals.RelativisticSpaceRenderer", throwOnError: false);
        var prepare = coordinatorType?.GetMethod(
            "PrepareProbe", BindingFlags.Static | BindingFlags.NonPublic);
        var transpiler = coordinatorType?.GetMethod(
            "TranspileMainRenderGame",
            BindingFlags.Static | BindingFlags.NonPublic);
        var onRendererRebuilt = coordinatorType?.GetMethod(
            "OnRendererRebuilt", BindingFlags.Static | BindingFlags.NonPublic);
        var getStatus = coordinatorType?.GetMethod(
            "GetStatus", BindingFlags.Static | BindingFlags.NonPublic);
        var shutdown = coordinatorType?.GetMethod(
            "Shutdown", BindingFlags.Static | BindingFlags.NonPublic);
        var gui = coordinatorType?.GetMethod(
            "DrawProbeGui", BindingFlags.Static | BindingFlags.NonPublic);
        var transpileDistanceData = coordinatorType?.GetMethod(
            "TranspileNativeDistanceData",
            BindingFlags.Static | BindingFlags.NonPublic);
        // Exact signatures are required because CreateDelegate<Action> and
        // CreateDelegate<Func<string>> need matching shapes, and the transpilers must take and
        // return IEnumerable<CodeInstruction>. The distance-data transpiler is checked only when
        // the tiny-body option is on.
        if (coordinatorType == null || prepare == null ||
            transpiler == null || onRendererRebuilt == null || shutdown == null ||
            gui == null ||
            getStatus == null ||
            getStatus.ReturnType != typeof(string) ||
            getStatus.GetParameters().Length != 0 ||
            onRendererRebuilt.ReturnType != typeof(void) ||
            onRendererRebuilt.GetParameters().Length != 0 ||
            shutdown.ReturnType != typeof(void) ||
            shutdown.GetParameters().Length != 0 ||
            gui.ReturnType != typeof(void) ||
            gui.GetParameters().Length != 0 ||
            prepare.ReturnType != typeof(void) ||
            prepare.GetParameters().Length != 1 ||
            prepare.GetParameters()[0].ParameterType != typeof(IReadOnlyDictionary<string, MemberInfo>) ||
            transpiler.ReturnType != typeof(IEnumerable<CodeInstruction>) ||
            transpiler.GetParameters().Length != 1 ||
            transpiler.GetParameters()[0].ParameterType != typeof(IEnumerable<CodeInstruction>) ||
            (includeTinyBody && (transpileDistanceData == null ||
                 transpileDistanceData.ReturnType != typeof(IEnumerable<CodeInstruction>) ||
                 transpileDistanceData.GetParameters().Length != 1 ||
                 transpileDistanceData.GetParameters()[0].ParameterType != typeof(IEnumerable<CodeInstruction>))))
        {
            // The patch targets were already assigned above, so they are reset here to keep
            // TryInstall from patching or rolling back anything.
            renderGame = null;
            rebuildRenderer = null;
            s_status += "; source probe disabled: RelativisticSpaceCoordinator members missing or mismatched";
            return null;
        }
        MethodInfo distanceData = null;
        if (includeTinyBody)
        {
            // Bind only after every required coordinator member has been
            // proved present. A first-party source transpiler must never
            // receive a partial transpiler and method pair.
            distanceData = typeof(KSA.StaticCelestialDistanceRendering)
                .GetMethod("UpdateRenderData",
                    BindingFlags.Static | BindingFlags.Public);
            // The target must be a public static void method taking (IViewport, int). Any other
            // shape disables the whole source probe rather than just the filter.
            var parameters = distanceData?.GetParameters();
            if (distanceData == null ||
                distanceData.ReturnType != typeof(void) ||
                parameters is not { Length: 2 } ||
                parameters[0].ParameterType != typeof(KSA.IViewport) ||
                parameters[1].ParameterType != typeof(int))
            {
                renderGame = null;
                rebuildRenderer = null;
                s_status += "; source probe disabled: KSA.StaticCelestialDistanceRendering::UpdateRenderData signature changed";
                return null;
            }
        }

        // PrepareProbe receives the same member map. Any exception it throws reaches TryInstall
        // wrapped in TargetInvocationException, and this happens before any delegate or out value
        // is set.
        prepare.Invoke(null, new object[] { members });
        rebuildPostfix = onRendererRebuilt;
        nativeDistanceData = distanceData;
        // This is null when the tiny-body option is off, even if TranspileNativeDistanceData
        // exists, so TryInstall skips that patch.
        distanceDataTranspiler = includeTinyBody ? transpileDistanceData : null;
        s_probeCleanup = shutdown.CreateDelegate<Action>();
        s_probeStatus = getStatus.CreateDelegate<Func<string>>();
        s_probeGui = gui.CreateDelegate<Action>();
        return transpiler;
    }

    /// <summary>
    /// Restores each snapshot to a value that fails ValidateStartup if no hook overwrites it: -1
    /// for counts, true for the sealed flag, 0 for frames, and empty lists. s_harmony, s_status and
    /// the probe delegates are left to the callers.
    /// </summary>
    private static void ResetState()
    {
        s_stageOrder.Clear();
        s_sealShaderSlots.Clear();
        s_descriptorsViewsLength = s_descriptorsNextViewportId = s_sealViewsLength = -1;
        s_descriptorsPoolCapacity = s_sealPoolCapacity = s_sealDisposalBufferLength = -1;
        s_descriptorsAllocationSealed = true;
        s_cameraDataLength = s_lightingDataLength = s_celestialDataLength = -1;
        s_vesselDataLength = s_descriptorSetsLength = -1;
        s_frameCountObserved = 0;
        s_viewsField = null;
        s_nextViewportIdField = null;
        s_allocationSealedField = null;
        s_shaderIndexPoolField = null;
        s_disposalBufferField = null;
        s_descriptorSetsField = null;
        s_frameCountField = null;
        s_cameraDataField = null;
        s_lightingDataField = null;
        s_celestialDataField = null;
        s_vesselDataField = null;
        s_poolCapacityGetter = null;
        s_shaderSlotGetter = null;
        ResetCatalogStateIfLoaded();
        ResetStarProbeStateIfLoaded();
        ResetMilkyWayProbeStateIfLoaded();
        ResetLightingProbeStateIfLoaded();
        ResetVesselShadowProbeStateIfLoaded();
        ResetMediaProbeStateIfLoaded();
    }

    /// <summary>
    /// Swallows only the listed exception types, which signal that a type or member could not be
    /// loaded. Any other exception from the reset propagates to the caller.
    /// </summary>
    private static void ResetCatalogStateIfLoaded()
    {
        try
        {
            StarCatalogHooks.ResetState();
        }
        // Optional assemblies the probe type depends on may be absent;
        // status rendering must not depend on them.
        catch (Exception ex) when (
            ex is FileNotFoundException or TypeLoadException or
                MissingMethodException or TypeInitializationException)
        {
        }
    }

    /// <summary>
    /// Uses the same load-failure filter as the catalog reset, so a missing optional dependency
    /// cannot stop the other resets in ResetState.
    /// </summary>
    private static void ResetStarProbeStateIfLoaded()
    {
        try
        {
            RelativisticSpaceRenderer.ResetStarProbeState();
        }
        catch (Exception ex) when (
            ex is FileNotFoundException or TypeLoadException or
                MissingMethodException or TypeInitializationException)
        {
        }
    }

    private static void ResetMilkyWayProbeStateIfLoaded()
    {
        try
        {
            RelativisticSpaceRenderer.ResetMilkyWayProbeState();
        }
        catch (Exception ex) when (
            ex is FileNotFoundException or TypeLoadException or
                MissingMethodException or TypeInitializationException)
        {
        }
    }

    private static void ResetVesselShadowProbeStateIfLoaded()
    {
        try
        {
            RelativisticSpaceRenderer.ResetVesselShadowProbeState();
        }
        catch (Exception ex) when (
            ex is FileNotFoundException or TypeLoadException or
                MissingMethodException or TypeInitializationException)
        {
        }
    }

    private static void ResetLightingProbeStateIfLoaded()
    {
        try
        {
            RelativisticSpaceRenderer.ResetLightingProbeState();
        }
        catch (Exception ex) when (
            ex is FileNotFoundException or TypeLoadException or
                MissingMethodException or TypeInitializationException)
        {
        }
    }

    private static void ResetMediaProbeStateIfLoaded()
    {
        try
        {
            RelativisticSpaceRenderer.ResetMediaProbeState();
        }
        catch (Exception ex) when (
            ex is FileNotFoundException or TypeLoadException or
                MissingMethodException or TypeInitializationException)
        {
        }
    }

    /// <summary>
    /// Prefix, so it snapshots the registry before native descriptor creation runs. Baseline
    /// expects zero views, next id 1, not sealed and capacity 8. Unreadable fields give -1, and the
    /// sealed flag reads false.
    /// </summary>
    private static void OnCreateDescriptors()
    {
        s_stageOrder.Add(1);
        s_descriptorsViewsLength = ArrayLength(s_viewsField);
        s_descriptorsNextViewportId = IntValue(s_nextViewportIdField);
        s_descriptorsAllocationSealed = BoolValue(s_allocationSealedField);
        s_descriptorsPoolCapacity = PoolCapacity();
        Console.WriteLine(
            $"KSARS: startup probe observed descriptor creation boundary: views={s_descriptorsViewsLength} nextViewportId={s_descriptorsNextViewportId} sealed={s_descriptorsAllocationSealed} poolCapacity={s_descriptorsPoolCapacity}");
    }

    /// <summary>
    /// Prefix that runs before the native seal and records stage 2. Null views, and views whose
    /// slot getter does not return an int, are skipped, so the slot list can be shorter than the
    /// view count. ValidateStartup rejects that case.
    /// </summary>
    private static void OnSealAllocation()
    {
        s_stageOrder.Add(2);
        var views = s_viewsField?.GetValue(null) as Array;
        s_sealViewsLength = views?.Length ?? -1;
        // The slot list is cleared first, so a second seal call starts fresh instead of doubling
        // the list. The repeated stage number is still caught by the stage-count check.
        s_sealShaderSlots.Clear();
        // Read the native public ShaderSlot property of each view.
        if (views != null && s_shaderSlotGetter != null)
        {
            foreach (var view in views)
            {
                if (view == null)
                {
                    continue;
                }
                if (s_shaderSlotGetter.Invoke(view, null) is int slot)
                {
                    s_sealShaderSlots.Add(slot);
                }
            }
        }
        s_sealPoolCapacity = PoolCapacity();
        s_sealDisposalBufferLength = ArrayLength(s_disposalBufferField);
        Console.WriteLine(
            $"KSARS: startup probe observed viewport seal boundary: views={s_sealViewsLength} slots=[{string.Join(",", s_sealShaderSlots)}] poolCapacity={s_sealPoolCapacity} disposal={s_sealDisposalBufferLength}");
    }

    /// <summary>
    /// Postfix on the program constructor, so the per-frame arrays and frame count are already
    /// populated. It records stage 3, copies every snapshot into an observation with the lists
    /// turned into arrays, and runs validation.
    /// </summary>
    private static void OnProgramConstructed()
    {
        s_stageOrder.Add(3);
        s_cameraDataLength = ArrayLength(s_cameraDataField);
        s_lightingDataLength = ArrayLength(s_lightingDataField);
        s_celestialDataLength = ArrayLength(s_celestialDataField);
        s_vesselDataLength = ArrayLength(s_vesselDataField);
        s_descriptorSetsLength = ArrayLength(s_descriptorSetsField);
        s_frameCountObserved = IntValue(s_frameCountField);
        Console.WriteLine(
            $"KSARS: startup probe observed constructor boundary: frames={s_frameCountObserved} descriptorSets={s_descriptorSetsLength} camera={s_cameraDataLength} lighting={s_lightingDataLength} celestial={s_celestialDataLength} vessel={s_vesselDataLength}");

        var observation = new StartupObservation
        {
            StageOrder = s_stageOrder.ToArray(),
            DescriptorsViewsLength = s_descriptorsViewsLength,
            DescriptorsNextViewportId = s_descriptorsNextViewportId,
            DescriptorsAllocationSealed = s_descriptorsAllocationSealed,
            DescriptorsPoolCapacity = s_descriptorsPoolCapacity,
            SealViewsLength = s_sealViewsLength,
            SealPoolCapacity = s_sealPoolCapacity,
            SealDisposalBufferLength = s_sealDisposalBufferLength,
            SealShaderSlots = s_sealShaderSlots.ToArray(),
            CameraDataLength = s_cameraDataLength,
            LightingDataLength = s_lightingDataLength,
            CelestialDataLength = s_celestialDataLength,
            VesselDataLength = s_vesselDataLength,
            DescriptorSetsLength = s_descriptorSetsLength,
            FrameCount = s_frameCountObserved
        };
        var validation = ValidateStartup(observation);
        // Startup validates native ownership; it is not evidence of
        // residency, sampling, foreground ordering, or usable atlas
        // coverage.
        if (!validation.Passed)
        {
            // Patched lifecycle code must not keep running after the
            // baseline check rejects this install.
            Uninstall("failed startup validation");
        }
        // This runs after any Uninstall, so the validation message replaces the "uninstalled at"
        // text in the final status.
        s_status = validation.Status;
        Console.WriteLine("KSARS: " + s_status);
    }

    /// <summary>
    /// The stage count is read before Uninstall clears the list. For example, if only stages 1 and
    /// 2 ran, the final status becomes "2 of 3 allocation stages observed". With all three
    /// observed, the teardown status from Uninstall is kept.
    /// </summary>
    private static void OnProgramDisposing()
    {
        var observed = s_stageOrder.Count;
        Uninstall("program teardown");
        if (observed < 3)
        {
            s_status = $"startup probe incomplete: {observed} of 3 allocation stages observed; visuals disabled";
        }
    }

    /// <summary>
    /// Checks the stage sequence before any values. An empty sequence is incomplete, more than
    /// three is a repeat, each entry must equal its index plus one, and fewer than three is
    /// incomplete. After that, every snapshot must match the eight-slot baseline. The first failing
    /// check decides the message.
    /// </summary>
    internal static StartupValidation ValidateStartup(in StartupObservation observation)
    {
        var stages = observation.StageOrder ?? Array.Empty<int>();
        // The joiner may be injected after native renderer initialization.
        // Allocation-boundary patches then never execute; that is reported
        // as incomplete rather than failed.
        if (stages.Length == 0)
        {
            return Fail("startup probe incomplete: no allocation boundary observed; visuals disabled");
        }
        // Checked before order, so [1,2,3,1] reports a repeated stage rather than a bad order.
        if (stages.Length > 3)
        {
            return Fail("startup probe failed: allocation stage observed more than once; visuals disabled");
        }
        // For example, [2,1,3] fails at index 0 with "2->1->3", and [1,3] fails at index 1. [1,2]
        // passes this loop and is then reported as incomplete.
        for (var index = 0; index < stages.Length; index++)
        {
            if (stages[index] != index + 1)
            {
                return Fail(
                    "startup probe failed: allocation stages out of order (" +
                    string.Join("->", stages) + "); visuals disabled");
            }
        }
        if (stages.Length < 3)
        {
            return Fail(
                $"startup probe incomplete: {stages.Length} of 3 allocation stages observed; visuals disabled");
        }

        // The -1 sentinels from unreadable fields fail these equality checks as well, so a field
        // that could not be read is reported as a baseline mismatch.
        if (observation.DescriptorsViewsLength != 0)
        {
            return Fail("startup probe failed: descriptor stage found existing viewport allocations; visuals disabled");
        }
        if (observation.DescriptorsNextViewportId != 1)
        {
            return Fail("startup probe failed: viewport id counter was not initial; visuals disabled");
        }
        if (observation.DescriptorsAllocationSealed)
        {
            return Fail("startup probe failed: viewport allocation sealed before descriptor stage; visuals disabled");
        }
        if (observation.DescriptorsPoolCapacity != 8)
        {
            return Fail("startup probe failed: shader index pool capacity was not baseline at descriptor stage; visuals disabled");
        }
        if (observation.SealViewsLength != 8)
        {
            return Fail("startup probe failed: viewport count was not baseline at seal stage; visuals disabled");
        }
        if (observation.SealPoolCapacity != 8)
        {
            return Fail("startup probe failed: shader index pool capacity was not baseline at seal stage; visuals disabled");
        }
        if (observation.SealDisposalBufferLength != 8)
        {
            return Fail("startup probe failed: disposal buffer length was not baseline; visuals disabled");
        }
        var shaderSlots = observation.SealShaderSlots ?? Array.Empty<int>();
        if (shaderSlots.Length != 8)
        {
            return Fail("startup probe failed: shader slot list was incomplete; visuals disabled");
        }
        // Together with the length check and the 0–7 range check below, this forces the slots to
        // be a permutation of 0..7. For example, [0,1,2,3,4,5,6,6] fails here.
        if (shaderSlots.Distinct().Count() != 8)
        {
            return Fail("startup probe failed: shader slot ids were not unique; visuals disabled");
        }
        if (shaderSlots.Any(slot => slot < 0 || slot > 7))
        {
            return Fail("startup probe failed: shader slot id was out of baseline range; visuals disabled");
        }
        if (observation.FrameCount <= 0)
        {
            return Fail("startup probe failed: renderer frame count was not initialized; visuals disabled");
        }
        // The 8L widens the product to long so a large frame count cannot overflow. For example, a
        // frame count of 3 requires exactly 24 descriptor sets.
        if (observation.DescriptorSetsLength != observation.FrameCount * 8L)
        {
            return Fail("startup probe failed: descriptor set count did not match frames and slots; visuals disabled");
        }
        if (observation.CameraDataLength != 8 ||
            observation.LightingDataLength != 8 ||
            observation.CelestialDataLength != 8 ||
            observation.VesselDataLength != 8)
        {
            return Fail("startup probe failed: cpu uniform buffer length was not baseline; visuals disabled");
        }

        // Success text; the slot count comes from the seal-stage capacity, which is 8 by this
        // point.
        return new StartupValidation(
            true,
            $"startup observed before allocation; {observation.SealPoolCapacity} baseline slots; object-atlas/foreground gate not attempted");
    }

    internal static StartupValidation Fail(string status)
        => new StartupValidation(false, status);

    /// <summary>
    /// Both a missing key and a member of the wrong kind give null and false, because the stored
    /// MemberInfo is cast with "as T".
    /// </summary>
    private static bool TryMember<T>(
        IReadOnlyDictionary<string, MemberInfo> members,
        string key,
        out T member)
        where T : MemberInfo
    {
        member = members.TryGetValue(key, out var value) ? value as T : null;
        return member != null;
    }

    /// <summary>
    /// Resolves a private static hook on this class by name, with nameof at each call site keeping
    /// the string tied to the method.
    /// </summary>
    private static HarmonyMethod Hook(string name)
        => new HarmonyMethod(typeof(RenderHooks)
            .GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic));

    /// <summary>
    /// Reads a static field (null target). Gives -1 when the field is unresolved or does not hold
    /// an array.
    /// </summary>
    private static int ArrayLength(FieldInfo field)
        => field?.GetValue(null) is Array array ? array.Length : -1;

    /// <summary>
    /// Gives -1 when the field is unresolved or does not hold an int.
    /// </summary>
    private static int IntValue(FieldInfo field)
        => field?.GetValue(null) is int value ? value : -1;

    /// <summary>
    /// Gives false when the field is unresolved or does not hold a bool.
    /// </summary>
    private static bool BoolValue(FieldInfo field)
        => field?.GetValue(null) is bool value && value;

    /// <summary>
    /// Reads the static pool instance and then calls the cached capacity getter on it. Gives -1 if
    /// either is missing or the result is not an int.
    /// </summary>
    private static int PoolCapacity()
    {
        var pool = s_shaderIndexPoolField?.GetValue(null);
        return pool != null && s_poolCapacityGetter?.Invoke(pool, null) is int capacity
            ? capacity
            : -1;
    }

    /// <summary>
    /// Shared by the three startup hooks, each appending its stage number. It is cleared only by
    /// ResetState, so it keeps growing across repeated native calls until validation or uninstall.
    /// </summary>
    private static readonly List<int> s_stageOrder = new();
    private static readonly List<int> s_sealShaderSlots = new();
    /// <summary>
    /// Each snapshot starts at a value that fails validation, so a hook that never ran cannot pass
    /// by default.
    /// </summary>
    private static int s_descriptorsViewsLength = -1;
    private static int s_descriptorsNextViewportId = -1;
    private static bool s_descriptorsAllocationSealed = true;
    private static int s_descriptorsPoolCapacity = -1;
    private static int s_sealViewsLength = -1;
    private static int s_sealPoolCapacity = -1;
    private static int s_sealDisposalBufferLength = -1;
    private static int s_cameraDataLength = -1;
    private static int s_lightingDataLength = -1;
    private static int s_celestialDataLength = -1;
    private static int s_vesselDataLength = -1;
    private static int s_descriptorSetsLength = -1;
    private static int s_frameCountObserved = 0;
    /// <summary>
    /// Non-null only after the four core patches succeed; used as the installed flag.
    /// </summary>
    private static Harmony s_harmony;
    private static FieldInfo s_viewsField;
    private static FieldInfo s_nextViewportIdField;
    private static FieldInfo s_allocationSealedField;
    private static FieldInfo s_shaderIndexPoolField;
    private static FieldInfo s_disposalBufferField;
    private static FieldInfo s_descriptorSetsField;
    private static FieldInfo s_frameCountField;
    private static FieldInfo s_cameraDataField;
    private static FieldInfo s_lightingDataField;
    private static FieldInfo s_celestialDataField;
    private static FieldInfo s_vesselDataField;
    private static MethodInfo s_poolCapacityGetter;
    private static MethodInfo s_shaderSlotGetter;
    /// <summary>
    /// Bound only by a successful ResolveProbeCoordinator, and cleared by both the source-probe
    /// rollback and Uninstall.
    /// </summary>
    private static Action s_probeCleanup;
    private static Func<string> s_probeStatus;
    private static Action s_probeGui;
    private static bool s_probeGuiFailed;
    /// <summary>
    /// Base status; TryInstall appends optional probe results to it, and later failures overwrite
    /// it.
    /// </summary>
    private static string s_status = "startup probe not installed; visuals disabled";
}
