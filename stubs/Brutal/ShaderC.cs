// Stand-in for the engine's Brutal.ShaderCApi: compiles GLSL by running Debian's glslc in a temp directory.
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace Brutal.ShaderCApi;

public enum ShaderKind { VertexShader, FragmentShader, GlslVertexShader, GlslFragmentShader, GlslComputeShader }
public enum OptimizationLevel { Performance }
public enum CompilationStatus { Success, CompilationError }

public static class ShaderC
{
    public static class PInvoke
    {
        /// <summary>
        /// Always gives a compiler here, whereas shaderc's compiler initialization returns null
        /// when it fails.
        /// </summary>
        public static Compiler shaderc_compiler_initialize() => new();
        public static CompileOptions shaderc_compile_options_initialize() => new();
    }
}

public sealed class CompileOptions : IDisposable
{
    /// <summary>
    /// The level is ignored, and so are entryPoint and the options passed to Compile: glslc is
    /// always run with -O. shaderc, by contrast, compiles without optimization unless a level is
    /// set.
    /// </summary>
    public void SetOptimizationLevel(OptimizationLevel level) { }
    public void Dispose() { }
}

public sealed class Compiler : IDisposable
{
    // Runs `glslc -fshader-stage=vert|frag|comp -O -o out.spv in.glsl`; glslc's stderr (with in.glsl named `name`) is the error message.
    public CompilationResult Compile(string source, ShaderKind kind, string name, string entryPoint, CompileOptions options)
    {
        string stage = kind switch
        {
            ShaderKind.VertexShader or ShaderKind.GlslVertexShader => "vert",
            ShaderKind.FragmentShader or ShaderKind.GlslFragmentShader => "frag",
            _ => "comp",
        };
        string dir = Directory.CreateTempSubdirectory("shaderc").FullName;
        try
        {
            File.WriteAllText(Path.Combine(dir, "in.glsl"), source);
            var start = new ProcessStartInfo("glslc", ["-fshader-stage=" + stage, "-O", "-o", "out.spv", "in.glsl"])
            {
                WorkingDirectory = dir, RedirectStandardError = true,
            };
            // Compiling needs a glslc executable on the PATH, and Process.Start throws if none is
            // found; shaderc instead compiles in-process.
            using var process = Process.Start(start)!;
            string stderr = process.StandardError.ReadToEnd().Replace("in.glsl", name);
            process.WaitForExit();
            if (process.ExitCode != 0)
                return new CompilationResult(CompilationStatus.CompilationError, Math.Max(1, Regex.Matches(stderr, ": error:").Count), stderr, []);
            return new CompilationResult(CompilationStatus.Success, 0, stderr, File.ReadAllBytes(Path.Combine(dir, "out.spv")));
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }
    public void Dispose() { }
}

public sealed unsafe class CompilationResult(CompilationStatus status, int errors, string message, byte[] spirv) : IDisposable
{
    GCHandle _pin = GCHandle.Alloc(spirv, GCHandleType.Pinned);
    public CompilationStatus GetCompilationStatus() => status;
    public CULong GetNumErrors() => new((nuint)errors);
    public string GetErrorMessage() => message;
    public CULong GetLength() => new((nuint)spirv.Length);
    // Valid until Dispose.
    public byte* GetBytes() => (byte*)_pin.AddrOfPinnedObject();
    public void Dispose() => _pin.Free();
}
