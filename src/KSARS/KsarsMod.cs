using KSARS.Visuals;

namespace KSARS;

/// <summary>
/// The mod's start class, called by the game's mod loader: Load before the game starts, DrawGui in
/// each GUI frame, Unload at the end.
/// </summary>
public static class KsarsMod
{
	public static void Load() => RelativisticVisuals.InspectBaseline(typeof(KSA.Program).Assembly);

	public static void DrawGui() => RelativisticVisuals.DrawProbeGui();

	public static string Status => RelativisticVisuals.Status;

	public static void Unload() => RelativisticVisuals.Shutdown();
}
