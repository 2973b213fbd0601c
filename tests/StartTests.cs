/*
 * Verifies startup through the example host run and through RenderHooks.ValidateStartup directly.
 * The run must print the install line before the startup probe's three boundaries, in order, then
 * its verdict, a status line joining every probe's part, and the teardown line last.
 * ValidateStartup gets a passing baseline with fields changed by reflection, each change expecting
 * its own failure text, and a baseline mismatch must disable visuals with no Harmony patch.
 */
using System.Reflection;
using System.Text.RegularExpressions;
using HarmonyLib;
using KSARS.Visuals;
using Xunit;

namespace KSARS.Tests;

public class StartTests
{
    // The example run, as a user starts it; read by several tests.
    private static readonly Lazy<string[]> s_run = new(() => Lines(HostRun.Example.Value));

    /// <summary>
    /// Splits on '\n' and trims a trailing '\r', so output with either line ending gives the same
    /// lines; empty lines are dropped.
    /// </summary>
    private static string[] Lines(string output) => output.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => l.TrimEnd('\r')).ToArray();

    /// <summary>
    /// Prefix match returning -1 when no line starts so; callers rely on -1 failing their order
    /// checks.
    /// </summary>
    private static int IndexOf(string[] lines, string start) => Array.FindIndex(lines, l => l.StartsWith(start));

    [Fact]
    public void Load_MatchesBaselineAndInstallsEachProbe()
    {
        var lines = s_run.Value;
        int install = IndexOf(lines, "KSARS: startup probe installed; observing allocation boundaries; visuals disabled; source probe installed");
        // The upper bound puts the install line before the descriptor boundary; if that boundary
        // is absent the range is 0 to -2 and always fails.
        Assert.InRange(install, 0, IndexOf(lines, "KSARS: startup probe observed descriptor creation boundary") - 1);
        foreach (string part in new[] { "| main probe armed", "| star probe installed:", "| milky way probe installed:",
            "| vessel lighting probe installed:", "| vessel shadow probe installed:", "| media probe active:", "| star catalog capture installed:" })
            Assert.Contains(part, lines[install]);
        Assert.DoesNotContain(lines, l => l.Contains("signature not found") || l.Contains("probe disabled:"));
    }

    [Fact]
    public void StartupProbe_SeesTheThreeBoundariesInOrder()
    {
        var lines = s_run.Value;
        int descriptors = IndexOf(lines, "KSARS: startup probe observed descriptor creation boundary: views=0 nextViewportId=1 sealed=False poolCapacity=8");
        int seal = IndexOf(lines, "KSARS: startup probe observed viewport seal boundary: views=8 slots=[0,1,2,3,4,5,6,7] poolCapacity=8 disposal=8");
        int constructor = IndexOf(lines, "KSARS: startup probe observed constructor boundary: ");
        int verdict = IndexOf(lines, "KSARS: startup observed before allocation; 8 baseline slots; object-atlas/foreground gate not attempted");
        // Requiring descriptors >= 0 also proves every later index present, since each must be
        // greater; the whole output becomes the failure message.
        Assert.True(0 <= descriptors && descriptors < seal && seal < constructor && constructor < verdict, string.Join("\n", lines));
        var match = Regex.Match(lines[constructor], @"frames=(\d+) descriptorSets=(\d+) camera=8 lighting=8 celestial=8 vessel=8$");
        Assert.True(match.Success, lines[constructor]);
        // Descriptor sets must equal frames times the eight slots; with 3 frames that is 24.
        Assert.Equal(8 * int.Parse(match.Groups[1].Value), int.Parse(match.Groups[2].Value));
    }

    [Fact]
    public void Status_HasEachProbesPart_AndFollowsTheProbeSwitches()
    {
        string status = s_run.Value.Single(l => l.StartsWith("status: "));
        // Reruns the host on the same scene with KSARS_STAR_PROBE set to 0; only the star probe's
        // part should change.
        string withoutStars = Lines(HostRun.Run([Path.Combine(AppContext.BaseDirectory, "scene.txt")], ("KSARS_STAR_PROBE", "0"))).Single(l => l.StartsWith("status: "));
        Assert.StartsWith("status: startup observed before allocation; 8 baseline slots;", status);
        foreach (string part in new[] { "| main view override ", "| main solar ", "| solar probe recorded ", "| solar glare ", "| milky way probe ",
            "| vessel lighting probe presented:", "| vessel shadow probe presented:", "| media probe active:", "| 3 raw records across 1 source(s); raw" })
        {
            Assert.Contains(part, status);
            Assert.Contains(part, withoutStars);
        }
        Assert.Contains("| star probe presented: 3 cataloged star(s)", status);
        Assert.Contains("| star probe not installed |", withoutStars);
        Assert.DoesNotContain("| star probe presented", withoutStars);
        // Assert.Contains on a string collection needs an exact line, not a substring.
        Assert.Contains("gui: current observer speed: beta=0.5", s_run.Value);
    }

    [Fact]
    public void Teardown_ProgramDisposeUninstalls_AndUnloadAfterItIsHarmless()
    {
        var lines = s_run.Value;
        // Unload runs after the teardown line: it must add nothing (no second uninstall, no fault).
        Assert.Equal("KSARS: startup probe uninstalled at program teardown; visuals disabled", lines[^1]);
        // The status line must be next-to-last, leaving only the teardown line after it.
        Assert.Equal(IndexOf(lines, "status: ") + 1, lines.Length - 1);
    }

    /// <summary>
    /// A passing observation: stages 1, 2, 3 in order, eight slots throughout and 24 descriptor
    /// sets for 3 frames; its reversed slot list still passes, so slot order is not checked.
    /// </summary>
    private static StartupObservation Baseline() => new()
    {
        StageOrder = [1, 2, 3], DescriptorsViewsLength = 0, DescriptorsNextViewportId = 1, DescriptorsAllocationSealed = false,
        DescriptorsPoolCapacity = 8, SealViewsLength = 8, SealPoolCapacity = 8, SealDisposalBufferLength = 8,
        SealShaderSlots = [7, 6, 5, 4, 3, 2, 1, 0], CameraDataLength = 8, LightingDataLength = 8, CelestialDataLength = 8,
        VesselDataLength = 8, DescriptorSetsLength = 24, FrameCount = 3
    };

    /// <summary>
    /// Each case applies space-separated Name=value edits to the baseline. FrameCount 536870912
    /// times 8 slots is 2^32, which wraps to 0 in int arithmetic, so a descriptor-set count of 0
    /// must still be reported as a mismatch.
    /// </summary>
    [Theory]
    [InlineData("", "startup observed before allocation; 8 baseline slots; object-atlas/foreground gate not attempted")]
    [InlineData("StageOrder=", "startup probe incomplete: no allocation boundary observed")]
    [InlineData("StageOrder=1,2,3,1", "startup probe failed: allocation stage observed more than once")]
    [InlineData("StageOrder=2", "startup probe failed: allocation stages out of order (2)")]
    [InlineData("StageOrder=1,2", "startup probe incomplete: 2 of 3 allocation stages observed")]
    [InlineData("DescriptorsViewsLength=1", "descriptor stage found existing viewport allocations")]
    [InlineData("DescriptorsNextViewportId=2", "viewport id counter was not initial")]
    [InlineData("DescriptorsAllocationSealed=true", "viewport allocation sealed before descriptor stage")]
    [InlineData("DescriptorsPoolCapacity=-1", "shader index pool capacity was not baseline at descriptor stage")]
    [InlineData("SealViewsLength=7", "viewport count was not baseline at seal stage")]
    [InlineData("SealPoolCapacity=9", "shader index pool capacity was not baseline at seal stage")]
    [InlineData("SealDisposalBufferLength=7", "disposal buffer length was not baseline")]
    [InlineData("SealShaderSlots=0,1,2,3,4,5,6", "shader slot list was incomplete")]
    [InlineData("SealShaderSlots=0,1,2,3,4,5,6,6", "shader slot ids were not unique")]
    [InlineData("SealShaderSlots=1,2,3,4,5,6,7,8", "shader slot id was out of baseline range")]
    [InlineData("FrameCount=0", "renderer frame count was not initialized")]
    [InlineData("FrameCount=536870912 DescriptorSetsLength=0", "descriptor set count did not match frames and slots")]
    [InlineData("VesselDataLength=-1", "cpu uniform buffer length was not baseline")]
    public void ValidateStartup_ChecksOrderRepeatsAndCounts(string changes, string expected)
    {
        // Held as object so FieldInfo.SetValue writes into the same instance that is later cast
        // back, which a value type needs to stay boxed for.
        object observation = Baseline();
        foreach (string change in changes.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            string[] nameValue = change.Split('=');
            var field = typeof(StartupObservation).GetField(nameValue[0])!;
            // int[] fields take comma lists, and an empty list gives an empty array; other fields
            // go through Convert.ChangeType, so "true" becomes a bool.
            field.SetValue(observation, field.FieldType == typeof(int[])
                ? nameValue[1].Split(',', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToArray()
                : Convert.ChangeType(nameValue[1], field.FieldType));
        }
        var result = RenderHooks.ValidateStartup((StartupObservation)observation);
        // Only the unchanged baseline may pass; every edit must fail.
        Assert.Equal(changes.Length == 0, result.Passed);
        Assert.Contains(expected, result.Status);
        if (!result.Passed) Assert.EndsWith("; visuals disabled", result.Status);
    }

    [Fact]
    public void BaselineMismatch_DisablesVisualsWithoutPatching()
    {
        // The core library has no KSA.Program type, so inspection must fail on the signature and
        // collect no members.
        var result = RenderCompatibility.InspectAssembly(typeof(object).Assembly);
        Assert.False(result.BaselineMatched);
        Assert.StartsWith("method signature not found: KSA.Program", result.Reason);
        Assert.Empty(result.Members);
        try
        {
            RelativisticVisuals.InspectBaseline(typeof(object).Assembly);
            Assert.Equal($"baseline incompatible ({result.Reason}); visuals disabled", RelativisticVisuals.Status);
            // No method may carry a Harmony patch owned by RenderHooks.OwnerId after the failed
            // inspection.
            Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), m => Harmony.GetPatchInfo(m)!.Owners.Contains(RenderHooks.OwnerId));
        }
        finally
        {
            // The inspection is kept for the process; clear it so that no other test sees this one's.
            typeof(RelativisticVisuals).GetField("s_baseline", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, null);
        }
    }
}
