// Stand-in for the engine's Brutal.ShaderCApi: compiles GLSL by running Debian's glslc in a temp directory.
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace Brutal.ShaderCApi;

public enum ShaderKind { VertexShader, FragmentShader, ComputeShader, GlslVertexShader, GlslFragmentShader, GlslComputeShader }
public enum OptimizationLevel { Performance }
public enum CompilationStatus { Success, InvalidStage, CompilationError, InternalError }

public static class ShaderC
{
    public static class PInvoke
    {
        public static Compiler shaderc_compiler_initialize() => new();
        public static CompileOptions shaderc_compile_options_initialize() => new();
    }
}

public sealed class CompileOptions : IDisposable
{
    public OptimizationLevel OptimizationLevel { get; private set; }
    public void SetOptimizationLevel(OptimizationLevel level) => OptimizationLevel = level;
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
            using var process = Process.Start(start)!;
            string stderr = process.StandardError.ReadToEnd().Replace("in.glsl", name);
            process.WaitForExit();
            if (process.ExitCode != 0)
            {
                var summary = Regex.Match(stderr, @"(\d+) errors? generated");
                int errors = summary.Success ? int.Parse(summary.Groups[1].Value) : Math.Max(1, Regex.Matches(stderr, ": error:").Count);
                return new CompilationResult(CompilationStatus.CompilationError, errors, stderr, []);
            }
            return new CompilationResult(CompilationStatus.Success, 0, stderr, File.ReadAllBytes(Path.Combine(dir, "out.spv")));
        }
        catch (System.ComponentModel.Win32Exception e)
        {
            return new CompilationResult(CompilationStatus.InternalError, 1, "glslc could not be run: " + e.Message, []);
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }
    public void Dispose() { }
}

public sealed unsafe class CompilationResult : IDisposable
{
    readonly CompilationStatus _status;
    readonly int _errors;
    readonly string _message;
    readonly int _length;
    byte* _bytes;
    internal CompilationResult(CompilationStatus status, int errors, string message, byte[] spirv)
    {
        _status = status; _errors = errors; _message = message; _length = spirv.Length;
        _bytes = (byte*)NativeMemory.Alloc((nuint)Math.Max(1, spirv.Length));
        spirv.CopyTo(new Span<byte>(_bytes, spirv.Length));
    }
    public CompilationStatus GetCompilationStatus() => _status;
    public CULong GetNumErrors() => new((nuint)_errors);
    public string GetErrorMessage() => _message;
    public CULong GetLength() => new((nuint)_length);
    // Valid until Dispose.
    public byte* GetBytes() => _bytes;
    public void Dispose() { NativeMemory.Free(_bytes); _bytes = null; }
}
