using System;
using Brutal;
using Brutal.Pointers.Extensions;
using Brutal.VulkanApi;
using Brutal.VulkanApi.Abstractions;
using KSA;
using KSA.Rendering;
using Core;
using KSAProgram = KSA.Program;

namespace KSARS.Visuals;

internal sealed partial class SolarGlowFlarePass
{
    /// <summary>
    /// Records the glow and occlusion draw, the blur dispatch and the merge dispatch into the
    /// borrowed scene color, using the sets, images and push data the last Prepare captured. The
    /// images are moved into the layouts the descriptors written by Prepare state.
    /// </summary>
    internal unsafe void Record(CommandBuffer commandBuffer)
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(SolarGlowFlarePass));
        }
        if (!_prepared)
        {
            throw new InvalidOperationException("solar glare pass unsupported: record without a completed prepare");
        }

        // Stays set unless the glow rendering is ended. A throw before it begins leaves it set.
        _recordingFailed = true;
        var ended = false;
        try
        {
            try
            {
                commandBuffer.PipelineBarrier2(_sceneDepth, ImageBarrierInfo.Presets.DepthSampledReadVfc);
                commandBuffer.PipelineBarrier2(_mainColor, ImageBarrierInfo.Presets.ColorSampledReadVfc);
                commandBuffer.PipelineBarrier2(_glowImage, ImageBarrierInfo.Presets.ColorAttachmentWrite);
                commandBuffer.PipelineBarrier2(_occlusionImage, ImageBarrierInfo.Presets.ColorAttachmentWrite);
                // Glow and occlusion are cleared to zero, in the order of the pipeline's color
                // formats and the fragment shader's outputs.
                Span<VkRenderingAttachmentInfo> attachments = stackalloc VkRenderingAttachmentInfo[]
                {
                    new() { ImageView = _glowImage.ImageView, ImageLayout = VkImageLayout.ColorAttachmentOptimal, LoadOp = VkAttachmentLoadOp.Clear, StoreOp = VkAttachmentStoreOp.Store },
                    new() { ImageView = _occlusionImage.ImageView, ImageLayout = VkImageLayout.ColorAttachmentOptimal, LoadOp = VkAttachmentLoadOp.Clear, StoreOp = VkAttachmentStoreOp.Store },
                };
                var renderingInfo = new VkRenderingInfo
                {
                    RenderArea = new VkRect2D(_extent),
                    LayerCount = 1,
                    ColorAttachmentCount = 2,
                    ColorAttachments = attachments.AsPointer(),
                };
                commandBuffer.BeginRendering(in renderingInfo);
                // Set only after BeginRendering returns, so EndRendering is never issued for a
                // rendering that was not begun.
                _renderingActive = true;

                commandBuffer.BindPipeline(VkPipelineBindPoint.Graphics, _graphicsPipeline);
                var viewport = new VkViewport { Width = _extent.Width, Height = _extent.Height, MinDepth = 0f, MaxDepth = 1f };
                commandBuffer.SetViewport(0, new ReadOnlySpan<VkViewport>(&viewport, 1));
                var scissor = new VkRect2D(_extent);
                commandBuffer.SetScissor(0, new ReadOnlySpan<VkRect2D>(&scissor, 1));
                // Set 3 is left unbound because its layout declares no bindings.
                commandBuffer.BindDescriptorSets(VkPipelineBindPoint.Graphics, _graphicsLayout, 0, stackalloc VkDescriptorSet[] { _globalSet, _textureSet, _graphicsSet2 });
                commandBuffer.BindDescriptorSets(VkPipelineBindPoint.Graphics, _graphicsLayout, 4, stackalloc VkDescriptorSet[] { _atlasSet });
                commandBuffer.PushConstants(_graphicsLayout, VkShaderStageFlags.Fragment, ByteSize.Zero, _push);
                commandBuffer.Draw(3);
            }
            finally
            {
                if (_renderingActive)
                {
                    commandBuffer.EndRendering();
                    _renderingActive = false;
                    ended = true;
                }
            }

            // One invocation per pixel in LocalSize x LocalSize groups, rounded up to cover the
            // extent.
            var groupsX = (_extent.Width + LocalSize - 1) / LocalSize;
            var groupsY = (_extent.Height + LocalSize - 1) / LocalSize;

            commandBuffer.PipelineBarrier2(_glowImage, ImageBarrierInfo.Presets.ColorSampledReadVfc);
            commandBuffer.PipelineBarrier2(_occlusionImage, ImageBarrierInfo.Presets.ColorSampledReadVfc);
            commandBuffer.PipelineBarrier2(_blurImage, ImageBarrierInfo.Presets.ColorStorageCompute);
            commandBuffer.BindPipeline(VkPipelineBindPoint.Compute, _blurPipeline);
            commandBuffer.BindDescriptorSets(VkPipelineBindPoint.Compute, _blurLayout, 0, stackalloc VkDescriptorSet[] { _globalSet, _textureSet, _blurSet2, _flareSet, _atlasSet, _uiSet });
            commandBuffer.PushConstants(_blurLayout, VkShaderStageFlags.Compute, ByteSize.Zero, _push);
            commandBuffer.Dispatch(groupsX, groupsY, 1);

            // Merge reads the blur result and writes the live scene color in place.
            commandBuffer.PipelineBarrier2(_blurImage, ImageBarrierInfo.Presets.ColorSampledReadVfc);
            commandBuffer.PipelineBarrier2(_sceneColor, ImageBarrierInfo.Presets.ColorStorageCompute);
            commandBuffer.BindPipeline(VkPipelineBindPoint.Compute, _mergePipeline);
            commandBuffer.BindDescriptorSets(VkPipelineBindPoint.Compute, _mergeLayout, 0, stackalloc VkDescriptorSet[] { _globalSet, _textureSet, _mergeSet2, _uiSet });
            commandBuffer.PushConstants(_mergeLayout, VkShaderStageFlags.Compute, ByteSize.Zero, _push);
            commandBuffer.Dispatch(groupsX, groupsY, 1);
        }
        finally
        {
            // Runs on every path, so the game's viewport is always back in place.
            KSAProgram.SetViewport(commandBuffer);
            if (ended) _recordingFailed = false;
        }
    }

    /// <summary>
    /// The kept mapping is released before the buffer it maps. Either may be missing after a
    /// partial constructor.
    /// </summary>
    private void ReleaseFlareBuffer()
    {
        if (_flareMapped)
        {
            _flareMap.Unmap();
            _flareMapped = false;
        }
        _flareBuffer?.Dispose();
    }
}
