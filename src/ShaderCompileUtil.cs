/*
 * Compiles GLSL source text into SPIR-V bytes with shaderc, and can wrap those bytes in a Vulkan
 * shader module on a renderer's device. CompileModule only forwards to CompileSpirv and hands the
 * bytes to the device. Each call creates and frees its own native compiler, so calls share no
 * state.
 */
using System;
using Brutal.VulkanApi;
using Brutal.VulkanApi.Abstractions;
using Brutal.ShaderCApi;
using static Brutal.ShaderCApi.ShaderC.PInvoke;

namespace KSARS.Visuals;

internal static class ShaderCompileUtil
{
    internal static unsafe byte[] CompileSpirv(string source, string shaderKindName, string name)
    {
        // The kind name must parse as a ShaderKind member name, so a value like "VertexShader"
        // works. A bad name throws before any native compiler is created.
        if (!Enum.TryParse(shaderKindName, out ShaderKind kind))
            throw new InvalidOperationException($"unsupported shader kind '{shaderKindName}'");

        Compiler compiler = shaderc_compiler_initialize();
        // The compiler is freed in finally, so its native handle is released even when compilation
        // throws.
        try
        {
            using CompileOptions options = shaderc_compile_options_initialize();
            options.SetOptimizationLevel(OptimizationLevel.Performance);

            using CompilationResult result = compiler.Compile(
                source,
                kind,
                name,
                "main",
                options);

            if (result.GetCompilationStatus() != CompilationStatus.Success)
                throw new InvalidOperationException(
                    $"shader compile failed for {name}: status={result.GetCompilationStatus()} errors={result.GetNumErrors().Value} {result.GetErrorMessage()}");

            // The checked cast throws OverflowException rather than truncating if the SPIR-V
            // length ever exceeds int.MaxValue.
            int length = checked((int)result.GetLength().Value);
            ReadOnlySpan<byte> spirv = new(result.GetBytes(), length);
            // The span points into the result's native buffer. ToArray copies the bytes before the
            // using declaration disposes the result at the end of the try block.
            return spirv.ToArray();
        }
        finally
        {
            compiler.Dispose();
        }
    }

    internal static VkShaderModule CompileModule(
        Core.Renderer renderer,
        string source,
        string shaderKindName,
        string name)
    {
        byte[] spirv = CompileSpirv(source, shaderKindName, name);
        return renderer.Device.FromSpirv(spirv);
    }
}
