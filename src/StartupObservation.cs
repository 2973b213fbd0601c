/*
 * Plain value record of startup counts, capacities and flags with no behaviour of its own; every
 * field is public and mutable.
 */
namespace KSARS.Visuals
{
    internal struct StartupObservation
    {
        /// <summary>
        /// Array fields are references, so copying the struct shares the contents of StageOrder and
        /// SealShaderSlots.
        /// </summary>
        public int[] StageOrder;
        public int DescriptorsViewsLength;
        public int DescriptorsNextViewportId;
        public bool DescriptorsAllocationSealed;
        public int DescriptorsPoolCapacity;
        public int SealViewsLength;
        public int SealPoolCapacity;
        public int SealDisposalBufferLength;
        public int[] SealShaderSlots;
        public int CameraDataLength;
        public int LightingDataLength;
        public int CelestialDataLength;
        public int VesselDataLength;
        public int DescriptorSetsLength;
        public int FrameCount;
    }
}
