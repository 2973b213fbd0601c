// Stand-in for the game's save and star data: reads a scene in this stand-in's own plain text format (see examples/scene.txt).
using System.Globalization;
using Brutal.Numerics;

namespace KSA
{
    // One item a line, ecliptic metres and m/s; '#' starts a comment.
    //   sun NAME x y z radius | body NAME x y z radius [atmosphere] | vehicle NAME x y z vx vy vz
    //   camera fx fy fz [width height] (follows the vehicle) | star dx dy dz inverseParsecs scale r g b
    public static class Scene
    {
        public static void Load(string path, Camera camera, Mod mod)
        {
            var system = Universe.CurrentSystem ??= new CelestialSystem();
            Vehicle? vehicle = null;
            foreach (string raw in File.ReadLines(path))
            {
                string[] fields = raw.Split('#')[0].Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
                if (fields.Length == 0) continue;
                double D(int i) => double.Parse(fields[i], CultureInfo.InvariantCulture);
                double3 V(int i) => new(D(i), D(i + 1), D(i + 2));
                switch (fields[0])
                {
                    case "sun":
                        Universe.WorldSun = new StellarBody { Id = fields[1], Position = V(2), MeanRadius = D(5) };
                        system.All.Add(Universe.WorldSun);
                        break;
                    case "body":
                        StaticCelestial body = fields.Length > 6 && fields[6] == "atmosphere" ? new AtmosphericBody() : new StaticCelestial();
                        body.Id = fields[1]; body.Position = V(2); body.MeanRadius = D(5);
                        system.All.Add(body);
                        break;
                    case "vehicle":
                        vehicle = new Vehicle { Id = fields[1], Position = V(2), Velocity = V(5), MeanRadius = 10 };
                        system.All.Add(vehicle);
                        camera.Following = Program.ControlledVehicle = vehicle;
                        break;
                    case "camera":
                        camera.Rotation = Camera.LookAtRotation(V(1).Normalized(), Math.Abs(V(1).Normalized().Z) > 0.99 ? new double3(0, 1, 0) : new double3(0, 0, 1));
                        if (fields.Length > 5) camera.FramebufferSize = ((int)D(4), (int)D(5));
                        break;
                    case "star":
                        double3 direction = V(1);
                        mod.Stars.Add(new StarRecord { Direction = float3.Pack(ref direction), InverseParsecs = (float)D(4), Scale = (byte)D(5),
                            Color = new byte4((byte)D(6), (byte)D(7), (byte)D(8), 255) });
                        break;
                    default: throw new InvalidDataException($"scene {path}: unknown item '{fields[0]}'");
                }
            }
            if (vehicle is null) return;
            camera.PositionEcl = vehicle.Position;
            camera.NearbyCelestial = system.All.OfType<StaticCelestial>().MinBy(b => (b.Position - vehicle.Position).Length());
        }
    }
}
