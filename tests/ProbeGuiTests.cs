/*
 * Exercises the probe GUI in two ways. Whole host runs take --gui inputs, and their text output is
 * searched for the expected log lines. Direct calls to RelativisticSpaceRenderer.DrawProbeGui read
 * entries placed in the static ImGui.Inputs map, and the lines that draw records in ImGui.Frame
 * are read back.
 */
using System.Text.RegularExpressions;
using Brutal.ImGuiApi;
using KSARS.Visuals;
using Xunit;

namespace KSARS.Tests;

/// <summary>
/// xUnit never runs tests from the same named collection in parallel. These tests need that because
/// Draw clears and refills the static ImGui.Inputs and ImGui.Frame.
/// </summary>
[Collection("Mod statics")]
public class ProbeGuiTests
{
    [Fact]
    public void OverriddenSpeedReachesTheProbesAtRestAlongTheCameraDirection()
    {
        string output = HostRun.Run([HostRun.Scene(0), "--gui", "Override observer speed=true", "--gui", "##betaInput=0.5"]);
        Assert.Contains("gui: current observer speed: beta=0.5", output);
        Assert.Contains("OBSERVER OVERRIDE beta=0.5", output);
        // The logged q=0.57735 equals sqrt((1-0.5)/(1+0.5)) for the overridden beta of 0.5.
        Assert.Contains("eclSpeed=0.00m/s q=0.57735 overrideSource=camera forward", output);
    }

    [Fact]
    public void RecaptureFreezesTheCurrentCapturesAndStartsTheNextGeneration()
    {
        string output = HostRun.Run(["--frames", "2", "--gui", "Recapture sources"]);
        Assert.Contains("KSARS: source probe recapture requested; generation 2/3 begins, 1 body + 1 solar frozen capture(s) archived", output);
        Assert.Contains("frozen generation 2/3 retained=2", output);
    }

    [Fact]
    public void PreviewsAreShownAndTheChosenDebugViewReachesTheComposite()
    {
        string output = HostRun.Run(["--gui", "composite debug mode=3", "--gui", "composite debug body=1"]);
        foreach (string preview in new[] { "source Earth", "source Moon", "solar Sun", "solar coverage", "solar depth inspection", "composite" })
            Assert.Matches($"gui: {preview}\ngui: \\[image \\d+ ", output);
        // Composite push constants: observer direction and q, then body count, debug mode, debug body.
        Assert.Matches(new Regex(@"^push: (\S+ ){4}2 3 1 0$", RegexOptions.Multiline), output);
    }

    /// <summary>The speed widgets' line in the next frame shows the stored beta and the gamma worked out from it.</summary>
    [Theory]
    [InlineData("##betaInput", "1.5", "gamma (log): 1000000  betaInput: 0.999999999999999  gamma: 22369621.333333332")]
    [InlineData("##betaInput", "-0.2", "gamma (log): 1  betaInput: 0  gamma: 1")]
    [InlineData("gamma (log)", "2", "gamma (log): 2  betaInput: 0.8660254037844386  gamma: 1.9999999999999996")]
    [InlineData("gamma##gammaInput", "0.5", "gamma (log): 1  betaInput: 0  gamma: 1")]
    public void SpeedInputsAreConvertedAndClamped(string label, string typed, string next)
    {
        try
        {
            Draw((label, typed));
            // The value typed in the first frame shows up in the second frame's third line. Gamma
            // 2 gives beta sqrt(3)/2, and beta 1.5 is held just under 1. A negative beta or a
            // gamma below 1 both end at beta 0 and gamma 1.
            Assert.Equal(next, Draw()[2]);
        }
        finally
        {
            // Runs even when an assertion fails, so the override stored by the earlier draw does
            // not carry into later tests.
            Draw(("Override observer speed", "false"));
        }
    }

    private static List<string> Draw(params (string Label, string Value)[] inputs)
    {
        ImGui.Inputs.Clear();
        ImGui.Inputs["Override observer speed"] = "true";
        foreach (var (label, value) in inputs) ImGui.Inputs[label] = value;
        ImGui.Frame.Clear();
        RelativisticSpaceRenderer.DrawProbeGui();
        return [.. ImGui.Frame];
    }
}
