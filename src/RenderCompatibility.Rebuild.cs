namespace KSARS.Visuals
{
    internal static partial class RenderCompatibility
    {
    }
}
