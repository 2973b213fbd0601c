using System;
using Brutal;
using Brutal.VulkanApi.Abstractions;
using KSA;

namespace KSARS.Visuals {
    internal static partial class RelativisticSpaceRenderer {
        private sealed partial class VesselLightingUbo {
            /// <summary>
            /// Writes one frame slot through the kept mapping: camera at the slot start, then
            /// lighting, celestial and vessel at the offsets fixed by the constructor. The memory
            /// is host-coherent, so no flush follows.
            /// </summary>
            internal void WriteFrame(int frame, in UboCameraData camera, in UboLightingData lighting,
                in UboCelestialData celestial, in UboVesselData vessel) {
                ObjectDisposedException.ThrowIf(_disposed, this);
                ByteSize slot = _frameStride * frame;
                _uboMemory.Offset(slot).As<UboCameraData>() = camera;
                _uboMemory.Offset(slot + _lightingOffset).As<UboLightingData>() = lighting;
                _uboMemory.Offset(slot + _celestialOffset).As<UboCelestialData>() = celestial;
                _uboMemory.Offset(slot + _vesselOffset).As<UboVesselData>() = vessel;
            }

            /// <summary>
            /// Safe to call more than once and on a half-built object: the mapping is released
            /// only if Map succeeded, then the pool (and its sets) before the buffers, and anything
            /// not yet created is skipped.
            /// </summary>
            public void Dispose() {
                if (_disposed)
                    return;
                _disposed = true;
                if (_uboMapped) {
                    _uboMemory.Unmap();
                    _uboMapped = false;
                }
                _pool?.Dispose();
                _ubo?.Dispose();
                _constants?.Dispose();
            }
        }
    }
}
