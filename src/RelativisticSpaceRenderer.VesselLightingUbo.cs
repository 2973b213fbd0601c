/*
 * Sets up per-frame GPU uniform data for vessel lighting. One host-visible uniform buffer holds a
 * camera, lighting, celestial and vessel block for each frame, padded to the device's uniform
 * offset alignment, and stays mapped. A second small buffer receives the global shader constants
 * once and is then unmapped. A pool sized for exactly frameCount sets supplies one descriptor set
 * per frame: each set points at its own frame block and the shared constants, then has its
 * storage-buffer slot aimed at this viewport's sun-transmittance data through a reflected offset
 * method. If construction fails, partly built resources are disposed and the exception is
 * rethrown.
 */
using System;
using System.Reflection;
using Brutal;
using Brutal.VulkanApi;
using Brutal.VulkanApi.Abstractions;
using Core;
using KSA;
using KSA.Rendering;

namespace KSARS.Visuals {
    internal static partial class RelativisticSpaceRenderer {
        private sealed partial class VesselLightingUbo : IDisposable {
            /// <summary>
            /// Holds frameCount consecutive frame blocks, each _frameStride bytes long.
            /// </summary>
            private readonly BufferEx _ubo;
            private readonly BufferEx _constants;
            /// <summary>
            /// Stays mapped for the object's lifetime; _uboMapped is set only after Map returns.
            /// </summary>
            private readonly MappedMemory _uboMemory;
            private readonly DescriptorPoolEx _pool;
            private readonly ByteSize _frameStride;
            /// <summary>
            /// The block offsets inside one frame follow declaration order: camera at zero, then
            /// lighting, celestial and vessel.
            /// </summary>
            private readonly ByteSize _lightingOffset;
            private readonly ByteSize _celestialOffset;
            private readonly ByteSize _vesselOffset;
            private bool _uboMapped;
            private bool _disposed;

            internal VesselLightingUbo(Renderer renderer, DescriptorSetLayoutEx globalLayout, int frameCount,
                int viewportIndex) {
                ArgumentNullException.ThrowIfNull(renderer);
                ArgumentNullException.ThrowIfNull(globalLayout);
                if (frameCount <= 0)
                    throw new ArgumentOutOfRangeException(nameof(frameCount));

                _lightingOffset = ByteSize.Of<UboCameraData>();
                _celestialOffset = _lightingOffset + ByteSize.Of<UboLightingData>();
                _vesselOffset = _celestialOffset + ByteSize.Of<UboCelestialData>();
                ByteSize unalignedStride = _vesselOffset + ByteSize.Of<UboVesselData>();
                ulong alignment = (ulong)Utils.MinUniformBufferOffsetAlignment;
                // Pads the stride to the next multiple of the alignment, for example 720 bytes at
                // alignment 256 leaves 208, so 48 bytes are added, giving 768.
                ulong remainder = (ulong)unalignedStride % alignment;
                _frameStride = remainder == 0
                    ? unalignedStride
                    : unalignedStride + ByteSize.Of(checked((long)(alignment - remainder)));
                FrameCount = frameCount;
                Layout = globalLayout;
                // Dispose in the catch runs on a partly built object, so fields after the failure
                // point are still null.
                try {
                    _ubo = CreateUniformBuffer(renderer, "KSARS_VesselLighting_Ubo", _frameStride * frameCount);
                    _uboMemory = _ubo.Map();
                    _uboMapped = true;
                    _constants = CreateUniformBuffer(renderer, "KSARS_VesselLighting_Constants",
                        ByteSize.Of<UboGlobalConstants>());
                    MappedMemory constantsMemory = _constants.Map();
                    try {
                        // The constants are written once here and never updated through this
                        // object.
                        constantsMemory.As<UboGlobalConstants>() = GlobalShaderBindings.Constants;
                    } finally {
                        // Unmapping in finally releases the mapping even if the copy throws.
                        constantsMemory.Unmap();
                    }

                    // Both the set count and each descriptor count are multiplied by frameCount,
                    // so every allocation in the loop fits the pool.
                    _pool = renderer.Device.CreateDescriptorPool(new DescriptorPoolEx.CreateInfo {
                        MaxSets = frameCount,
                        PoolSizes = DescriptorPoolSupport.CreatePoolSizes(
                            (globalLayout.Descriptors, frameCount))
                    });
                    Sets = new VkDescriptorSet[frameCount];
                    for (int i = 0; i < frameCount; i++) {
                        Sets[i] = renderer.Device.AllocateDescriptorSet(_pool, globalLayout);
                        VkDescriptorBufferInfo globalInfo = new() {
                            Buffer = _ubo.VkBuffer,
                            Offset = _frameStride * i,
                            Range = _frameStride,
                        };
                        VkDescriptorBufferInfo constantsInfo = new() {
                            Buffer = _constants.VkBuffer,
                            Offset = ByteSize.Zero,
                            Range = ByteSize.Of<UboGlobalConstants>(),
                        };
                        Utils.WriteDescriptorSets(Sets[i], [], [],
                            [globalInfo, constantsInfo], [], [], renderer);
                        // Written per frame because the storage offset depends on frameIndex.
                        WriteSunTransmittanceDescriptor(renderer, Sets[i], globalLayout, viewportIndex, i);
                    }
                } catch {
                    Dispose();
                    throw;
                }
            }

            internal int FrameCount { get; }
            internal DescriptorSetLayoutEx Layout { get; }
            internal VkDescriptorSet[] Sets { get; }

            private static unsafe void WriteSunTransmittanceDescriptor(Renderer renderer, VkDescriptorSet set,
                DescriptorSetLayoutEx globalLayout, int viewportIndex, int frameIndex) {
                // Layouts without storage buffers leave this slot untouched.
                if (!globalLayout.Descriptors.TryGetValue(VkDescriptorType.StorageBuffer, out int storageCount))
                    return;
                MethodInfo? offsetMethod = s_sunTransmittanceOffset;
                // Requires exactly one storage descriptor and a reflected method shaped as (int,
                // int) returning ByteSize; anything else throws rather than binding a guessed
                // offset.
                if (storageCount != 1 || offsetMethod == null || offsetMethod.ReturnType != typeof(ByteSize)
                    || offsetMethod.GetParameters() is not [{ ParameterType: { } firstParameter },
                        { ParameterType: { } secondParameter }]
                    || firstParameter != typeof(int) || secondParameter != typeof(int))
                    throw new InvalidOperationException(
                        "global storage-buffer layout is unsupported for the owned Sunbloom descriptor set");
                // Invoked as a static method, with viewport index first and frame index second.
                object? offsetResult = offsetMethod.Invoke(null, [viewportIndex, frameIndex]);
                if (offsetResult is not ByteSize offset)
                    throw new InvalidOperationException(
                        "native sun-transmittance descriptor offset could not be resolved");
                Span<float> transmittance = GlobalShaderBindings.SunTransmittance(viewportIndex);
                VkDescriptorBufferInfo descriptorInfo = new() {
                    Buffer = GlobalShaderBindings.SunTransmittanceBuffer.VkBuffer,
                    Offset = offset,
                    Range = ByteSize.Of<float>(transmittance.Length),
                };
                VkWriteDescriptorSet descriptorWrite = new() {
                    DstSet = set,
                    DstBinding = 2,
                    DescriptorCount = 1,
                    DescriptorType = VkDescriptorType.StorageBuffer,
                    BufferInfo = &descriptorInfo,
                };
                renderer.Device.UpdateDescriptorSets(new ReadOnlySpan<VkWriteDescriptorSet>(in descriptorWrite),
                    ReadOnlySpan<VkCopyDescriptorSet>.Empty);
            }

            /// <summary>
            /// Host-visible, host-coherent memory makes CPU writes through a mapping visible to the
            /// GPU without explicit flushes.
            /// </summary>
            private static BufferEx CreateUniformBuffer(Renderer renderer, string name, ByteSize size) {
                return renderer.Allocator.CreateBuffer(new BufferEx.CreateInfo {
                    Name = name,
                    BufferUsage = VkBufferUsageFlags.UniformBuffer,
                    BufferSize = size,
                    AllocRequiredProperties =
                        VkMemoryPropertyFlags.HostVisible | VkMemoryPropertyFlags.HostCoherent,
                });
            }
        }
    }
}
