/*
 * Holds the self-contained inputs for one offscreen capture: a square float colour and depth
 * target, three host-visible uniform buffers, and a global set and a material set that point at
 * them. The constructor uploads an initial snapshot of camera, lighting, celestial, vessel,
 * constants and material data. WriteSnapshot later overwrites the same buffers in place, so the
 * descriptor sets never need rewriting. Consumers such as NativeSolarCaptureAdapter read Target,
 * TileSize and GlobalSet.
 */
using System;
using Brutal;
using Brutal.VulkanApi;
using Brutal.VulkanApi.Abstractions;
using KSA;
using KSA.Rendering;
using static KSA.Rendering.Utils;

namespace KSARS.Visuals;

internal sealed class ObjectCaptureContext : IDisposable
{
	private readonly Core.Renderer _renderer;
	/// <summary>
	/// Offsets of each block inside GlobalBuffer, computed once in the constructor and reused by
	/// WriteSnapshot so both writes follow the same packed layout.
	/// </summary>
	private ByteSize _lightingOffset;
	private ByteSize _celestialOffset;
	private ByteSize _vesselOffset;
	private bool _disposed;

	internal RenderTarget Target { get; private set; }
	internal DescriptorPoolEx DescriptorPool { get; private set; }
	internal DescriptorSetLayoutEx MaterialLayout { get; private set; }
	internal VkDescriptorSet GlobalSet { get; private set; }
	internal VkDescriptorSet MaterialSet { get; private set; }
	internal BufferEx GlobalBuffer { get; private set; }
	internal BufferEx ConstantsBuffer { get; private set; }
	internal BufferEx MaterialBuffer { get; private set; }
	internal int TileSize { get; }

	internal ObjectCaptureContext(Core.Renderer renderer, int tileSize, string name, in UboCameraData camera, in UboLightingData lighting,
		in UboCelestialData celestial, in UboVesselData vessel, in UboGlobalConstants constants,
		in DistantSphereMaterialData material)
	{
		ArgumentNullException.ThrowIfNull(renderer);
		// Rejected before any allocation, because the tile size becomes both the width and the
		// height of the target.
		if (tileSize <= 0) throw new ArgumentOutOfRangeException(nameof(tileSize));
		_renderer = renderer;
		TileSize = tileSize;
		try
		{
			Target = new RenderTarget(renderer, $"{name}_Target", new VkExtent2D(tileSize, tileSize),
				VkFormat.R32G32B32A32Sfloat, VkFormat.D32Sfloat, 1, VkSampleCountFlags._1, true);

			// The four blocks are packed back to back with no padding between them, starting with
			// camera at zero.
			ByteSize cameraOffset = ByteSize.Zero;
			var lightingOffset = cameraOffset + ByteSize.Of<UboCameraData>();
			var celestialOffset = lightingOffset + ByteSize.Of<UboLightingData>();
			var vesselOffset = celestialOffset + ByteSize.Of<UboCelestialData>();
			var globalSize = vesselOffset + ByteSize.Of<UboVesselData>();
			_lightingOffset = lightingOffset;
			_celestialOffset = celestialOffset;
			_vesselOffset = vesselOffset;
			// Rounds the total up to a multiple of the minimum uniform offset alignment. For
			// example, a 1000-byte total with alignment 256 leaves a remainder of 232, so 24 bytes
			// are added to give 1024; an exact multiple is left unchanged.
			var dynamicAlignment = (ulong)Utils.MinUniformBufferOffsetAlignment;
			var remainder = (ulong)globalSize % dynamicAlignment;
			var uploadedGlobalSize = remainder == 0 ? globalSize : globalSize + ByteSize.Of((long)(dynamicAlignment - remainder));
			GlobalBuffer = CreateUniformBuffer(renderer, $"{name}_GlobalUbo", uploadedGlobalSize);
			ConstantsBuffer = CreateUniformBuffer(renderer, $"{name}_GlobalConstants", ByteSize.Of<UboGlobalConstants>());
			MaterialBuffer = CreateUniformBuffer(renderer, $"{name}_Material", DistantSphereRenderer.MaterialStride);

			var globalMapped = GlobalBuffer.Map();
			try
			{
				globalMapped.Offset(cameraOffset).As<UboCameraData>() = camera;
				globalMapped.Offset(lightingOffset).As<UboLightingData>() = lighting;
				globalMapped.Offset(celestialOffset).As<UboCelestialData>() = celestial;
				globalMapped.Offset(vesselOffset).As<UboVesselData>() = vessel;
			}
			finally
			{
				globalMapped.Unmap();
			}
			var constantsMapped = ConstantsBuffer.Map();
			try
			{
				constantsMapped.As<UboGlobalConstants>() = constants;
			}
			finally
			{
				constantsMapped.Unmap();
			}
			var materialMapped = MaterialBuffer.Map();
			try
			{
				materialMapped.As<DistantSphereMaterialData>() = material;
			}
			finally
			{
				materialMapped.Unmap();
			}

			var materialBindings = new BindingCounts { UniformDynamicBuffers = 1 };
			MaterialLayout = BuildDescriptorSetLayout(renderer, $"{name}_MaterialLayout", materialBindings,
				VkShaderStageFlags.Vertex | VkShaderStageFlags.Fragment);

			// Reuse the shared global layout so the global-set descriptors match
			// set 2 of pipeline layouts built on it.
			var globalLayout = GlobalShaderBindings.DescriptorSetLayout;
			// Pool sizes come from the descriptors of both layouts, one set each, and MaxSets 2
			// covers exactly the two allocations below.
			DescriptorPool = renderer.Device.CreateDescriptorPool(new DescriptorPoolEx.CreateInfo
			{
				MaxSets = 2,
				PoolSizes = DescriptorPoolSupport.CreatePoolSizes((globalLayout.Descriptors, 1), (MaterialLayout.Descriptors, 1))
			});
			GlobalSet = renderer.Device.AllocateDescriptorSet(DescriptorPool, globalLayout);
			MaterialSet = renderer.Device.AllocateDescriptorSet(DescriptorPool, MaterialLayout);

			// The global descriptor's range is the padded size, not just the sum of the packed
			// blocks.
			var globalInfo = new VkDescriptorBufferInfo { Buffer = GlobalBuffer.VkBuffer, Offset = ByteSize.Zero, Range = uploadedGlobalSize };
			var constantsInfo = new VkDescriptorBufferInfo
			{
				Buffer = ConstantsBuffer.VkBuffer, Offset = ByteSize.Zero,
				Range = ByteSize.Of<UboGlobalConstants>()
			};
			// The descriptors are written only here; later snapshots change buffer contents only.
			WriteDescriptorSets(GlobalSet, [], [], [globalInfo, constantsInfo], [], [], renderer);
			var materialInfo = new VkDescriptorBufferInfo
			{
				Buffer = MaterialBuffer.VkBuffer, Offset = ByteSize.Zero, Range = DistantSphereRenderer.MaterialStride
			};
			WriteDescriptorSets(MaterialSet, [], [], [], [materialInfo], [], renderer);
		}
		catch
		{
			// Dispose checks each member, so it can unwind whatever the try managed to create
			// before rethrowing.
			Dispose();
			throw;
		}
	}

	internal void WriteSnapshot(in UboCameraData camera, in UboLightingData lighting, in UboCelestialData celestial,
		in UboVesselData vessel, in UboGlobalConstants constants, in DistantSphereMaterialData material)
	{
		ObjectDisposedException.ThrowIf(_disposed, this);
		var globalMapped = GlobalBuffer.Map();
		try
		{
			// Camera is written at offset zero, matching cameraOffset in the constructor.
			globalMapped.As<UboCameraData>() = camera;
			globalMapped.Offset(_lightingOffset).As<UboLightingData>() = lighting;
			globalMapped.Offset(_celestialOffset).As<UboCelestialData>() = celestial;
			globalMapped.Offset(_vesselOffset).As<UboVesselData>() = vessel;
		}
		finally
		{
			globalMapped.Unmap();
		}
		var constantsMapped = ConstantsBuffer.Map();
		try
		{
			constantsMapped.As<UboGlobalConstants>() = constants;
		}
		finally
		{
			constantsMapped.Unmap();
		}
		var materialMapped = MaterialBuffer.Map();
		try
		{
			materialMapped.As<DistantSphereMaterialData>() = material;
		}
		finally
		{
			materialMapped.Unmap();
		}
	}

	private static BufferEx CreateUniformBuffer(Core.Renderer renderer, string name, ByteSize size) =>
		renderer.Allocator.CreateBuffer(new BufferEx.CreateInfo
		{
			Name = name,
			BufferUsage = VkBufferUsageFlags.UniformBuffer,
			BufferSize = size,
			AllocRequiredProperties = VkMemoryPropertyFlags.HostVisible | VkMemoryPropertyFlags.HostCoherent
		});

	/// <summary>
	/// The pool is disposed before the material layout its set was allocated from. The shared
	/// global layout is left alone because this class did not create it. Properties are nulled so
	/// later reads see no stale handles.
	/// </summary>
	public void Dispose()
	{
		if (_disposed) return;
		_disposed = true;
		DescriptorPool?.Dispose();
		DescriptorPool = null;
		MaterialLayout?.Dispose();
		MaterialLayout = null;
		if (!GlobalBuffer.IsNull()) GlobalBuffer.Dispose();
		if (!ConstantsBuffer.IsNull()) ConstantsBuffer.Dispose();
		if (!MaterialBuffer.IsNull()) MaterialBuffer.Dispose();
		Target?.Dispose();
		Target = null;
	}
}
