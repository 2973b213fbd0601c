// Host example: does the game's part. It loads the mod before the game starts, runs frames, draws the
// mod's GUI in each GUI frame, prints the status and shuts down.
// Usage: Host [scene.txt] [--frames N] [--rebuild-at N] [--gui "label=value"]...
using Brutal.ImGuiApi;
using KSARS;

string scene = Path.Combine(AppContext.BaseDirectory, "scene.txt");
int frames = 3, rebuildAt = -1;
for (int i = 0; i < args.Length; i++)
{
    switch (args[i])
    {
        case "--frames": frames = int.Parse(args[++i]); break;
        case "--rebuild-at": rebuildAt = int.Parse(args[++i]); break;
        case "--gui":
            string[] input = args[++i].Split('=', 2);
            ImGui.Inputs[input[0]] = input.Length > 1 ? input[1] : "";
            break;
        default: scene = args[i]; break;
    }
}

if (!File.Exists(scene))
{
    Console.Error.WriteLine($"Host: no scene file '{scene}'");
    return 1;
}

KsarsMod.Load();
var game = new KSA.Program([scene]);
for (int frame = 0; frame < frames; frame++)
{
    if (frame == rebuildAt) game.RebuildRenderer(true);
    game.RunFrame(1.0 / 60.0);
    ImGui.Frame.Clear();
    KsarsMod.DrawGui();
}
foreach (string line in ImGui.Frame) Console.WriteLine("gui: " + line);
// The push constants that the last frame recorded, as 32-bit words, and the camera positions that its
// planet media passes used (the stand-in command buffer keeps them).
var records = KSA.Program.GetRenderer()!.AllSyncObjects[game.ResourceFrameIndex].CommandBuffer.Records;
foreach (var (_, commandArgs) in records.Where(r => r.Name == "PushConstants"))
    Console.WriteLine("push: " + string.Join(" ", System.Runtime.InteropServices.MemoryMarshal.Cast<byte, int>((byte[])commandArgs[3]!).ToArray()));
foreach (var (name, commandArgs) in records.Where(r => r.Args is [string, Brutal.Numerics.double3]))
    if (commandArgs[1] is Brutal.Numerics.double3 p)
        Console.WriteLine(FormattableString.Invariant($"media: {name} {commandArgs[0]} camera=({p.X:F0}, {p.Y:F0}, {p.Z:F0})"));
Console.WriteLine("status: " + KsarsMod.Status);
game.Dispose();
KsarsMod.Unload();
return 0;
