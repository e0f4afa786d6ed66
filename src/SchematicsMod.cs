using System;
using System.Collections.Generic;
using System.IO;
using System.Numerics;
using System.Text.Json;
using System.Threading.Tasks;
using Kiln;

namespace Schematics;

/// <summary>
/// Builds without copying gear.
///
/// A <em>schematic</em> is a block of terrain plus the props that sit on it. This mod builds one (a small
/// stone-and-wood outpost), saves it as "kiln-outpost" in the schematics folder once the world is running,
/// and places the outposts listed in its config into the world.
///
/// Every placement goes through <see cref="Build.PlaceOnce"/>: it is recorded, so a build that should only
/// ever happen once does not happen twice.
/// </summary>
public sealed class SchematicsMod : Mod
{
    /// <summary>
    /// An outpost to build when the mod starts. The key is what "only once" means — change it and this
    /// places again.
    /// </summary>
    public sealed class OutpostConfig
    {
        public string Key { get; set; } = "";
        /// <summary>A schematic in the schematics folder (see <see cref="BuildCommands.SchematicPath"/>), or "kiln-outpost" for the built-in one.</summary>
        public string Schematic { get; set; } = "kiln-outpost";
        /// <summary>[x, y, z] — where the schematic's pivot lands.</summary>
        public double[] At { get; set; } = [];
        public int Rotation { get; set; }
    }

    public sealed class Config
    {
        public List<OutpostConfig> Outposts { get; set; } = [];
    }

    /// <summary>
    /// Camel case means the config keys are "outposts", "key", "schematic", "at" and "rotation".
    /// Comments and trailing commas are accepted.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase, ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };

    private CommandRegistration? _commands;

    public override void OnLoad()
    {
        // The whole mod is about building: it has nothing to say without it.
        if (!Build.Available)
        {
            Log.Warn("schematics: kiln.build is unavailable on this build");
            return;
        }
        // The `schematic` command family. Only when chat is there.
        if (Chat.Available) _commands = BuildCommands.Register();
        // Paste needs the world: ticks run before there is one.
        _ = Start();
    }

    public override void OnUnload() => _commands?.Dispose();

    private async Task Start()
    {
        // Any exception from here on, including a failing load, ends the whole start, and the
        // remaining outposts are not placed.
        try
        {
            while (!Spawn.Available || !Spawn.WorldRunning) await Context.Scheduler.NextTick();

            // Make sure the sample outpost is on disk, so it can be edited, inspected, or pasted by hand.
            var outpost = Outpost();
            var samplePath = BuildCommands.SchematicPath("kiln-outpost");
            // The file is rewritten whenever its hash differs from the built one, so hand edits to
            // "kiln-outpost" are lost on the next start.
            if (!File.Exists(samplePath) || Schematic.Load(samplePath).Hash != outpost.Hash)
            {
                outpost.Save(samplePath);
                Log.Info($"schematics: wrote {samplePath} ({outpost.SizeX}x{outpost.SizeY}x{outpost.SizeZ} cells, {outpost.Props.Count} props)");
            }

            var configPath = Path.Combine(Context.DataDirectory, "schematics.json");
            Directory.CreateDirectory(Context.DataDirectory);
            // The first run writes an empty list, so nothing is placed until outposts are added.
            if (!File.Exists(configPath)) File.WriteAllText(configPath, JsonSerializer.Serialize(new Config(), Json));
            // A file holding just null falls back to an empty config.
            var config = JsonSerializer.Deserialize<Config>(File.ReadAllText(configPath), Json) ?? new Config();

            foreach (var o in config.Outposts)
            {
                if (string.IsNullOrWhiteSpace(o.Key) || o.At.Length != 3) { Log.Warn($"schematics: outpost '{o.Key}' needs a key and at [x, y, z]"); continue; }
                var schematic = o.Schematic == "kiln-outpost" ? outpost : Schematic.Load(BuildCommands.SchematicPath(o.Schematic));
                var applied = await Build.PlaceOnce(o.Key, schematic, new WorldPosition(o.At[0], o.At[1], o.At[2]),
                    new PasteOptions { Rotation = o.Rotation / 90, Journal = false, Label = "outpost " + o.Key });
                Log.Info(applied.AlreadyPlaced
                    ? $"schematics: outpost '{o.Key}' is already in this world (placed {applied.Record?.PlacedAt:u})"
                    : applied.Placed ? $"schematics: placed outpost '{o.Key}' ({applied.Paste?.Cells.CellsChanged} cells, {applied.Paste?.PropsPlaced} props) at {applied.Paste?.Box}"
                                     : $"schematics: outpost '{o.Key}' not placed: {applied.Error}");
            }
        }
        catch (Exception ex) { Log.Error(ex, "schematics: start failed"); }
    }

    /// <summary>
    /// A small outpost: a 13x13 dirt floor, rock walls six cells high around it with a doorway in the front
    /// wall and a window in each side wall, a stepped wooden roof, a storage box and two wall torches.
    /// The pivot is the floor cell in the middle.
    /// </summary>
    public static Schematic Outpost()
    {
        // Y is 10: the floor is at layer 0, walls at 1–6 and the roof at 7–9.
        const int X = 13, Y = 10, Z = 13;
        // Cells are stored x fastest, then y, then z: I(1, 2, 3) = (3*10 + 2)*13 + 1 = 417, out of
        // 13*10*13 = 1690 cells.
        static int I(int x, int y, int z) => (z * Y + y) * X + x;
        var cells = new Voxel[X * Y * Z];
        for (var z = 0; z < Z; z++) for (var x = 0; x < X; x++)
        {
            // Floor: dirt (155).
            cells[I(x, 0, z)] = Voxel.Of(155, 255);
            bool border = x is 0 or (X - 1) || z is 0 or (Z - 1);
            for (var y = 1; y <= 6; y++)
            {
                // A doorway in the front wall, a window in each side wall.
                bool door = z == 0 && x is >= 5 and <= 7 && y <= 4;
                // The windows are two cells high (y 3–4) and three wide (z 5–7).
                bool window = x is 0 or (X - 1) && z is >= 5 and <= 7 && y is 3 or 4;
                // Walls: rock (143).
                if (border && !door && !window) cells[I(x, y, z)] = Voxel.Of(143, 255);
            }
            // Roof: wood (169), stepping in towards the middle.
            cells[I(x, 7, z)] = Voxel.Of(169, 255);
            // The roof steps in from 13x13 at layer 7 to 9x9 here and 5x5 at layer 9.
            if (x is >= 2 and <= 10 && z is >= 2 and <= 10) cells[I(x, 8, z)] = Voxel.Of(169, 255);
            if (x is >= 4 and <= 8 && z is >= 4 and <= 8) cells[I(x, 9, z)] = Voxel.Of(169, 255);
        }

        // Empty cells next to a solid one take that one's material at zero fill, so the surfaces come out smooth.
        var smoothed = (Voxel[])cells.Clone();
        (int dx, int dy, int dz)[] neighbours = [(1, 0, 0), (-1, 0, 0), (0, 1, 0), (0, -1, 0), (0, 0, 1), (0, 0, -1)];
        for (var z = 0; z < Z; z++) for (var y = 0; y < Y; y++) for (var x = 0; x < X; x++)
        {
            // Neighbours are read from the unsmoothed cells, so the zero-fill cells written here
            // never spread further and only one layer is added. When several neighbours are solid,
            // the first in the list order (+x, -x, +y, -y, +z, -z) gives the material.
            if (cells[I(x, y, z)].Fill != 0) continue;
            foreach (var (dx, dy, dz) in neighbours)
            {
                int nx = x + dx, ny = y + dy, nz = z + dz;
                if (nx < 0 || ny < 0 || nz < 0 || nx >= X || ny >= Y || nz >= Z) continue;
                var neighbour = cells[I(nx, ny, nz)];
                if (neighbour.Fill != 0)
                {
                    smoothed[I(x, y, z)] = Voxel.Of(neighbour.Material, 0);
                    break;
                }
            }
        }

        var props = new List<SchematicProp>();
        void Prop(string template, float x, float y, float z, float yawDeg)
        {
            // If Spawn is absent or the template is not found, the prop is silently left out, so
            // Props.Count can be lower than three.
            var info = Spawn.Available ? Spawn.Lookup(template) : null;
            if (info is null) return;
            props.Add(new SchematicProp(info.Id, info.Name, new Vector3(x, y, z),
                Quaternion.CreateFromAxisAngle(Vector3.UnitY, yawDeg * MathF.PI / 180f), 0u));
        }
        Prop("Prop_Decoration_T1_Storage_24", 1.5f, 0.5f, 5f, 90f);
        Prop("Prop_Torch01_Wall_On_Craftable", 3.25f, 2.5f, 6f, 0f);
        Prop("Prop_Torch01_Wall_On_Craftable", 3.25f, 2.5f, 0.5f, 180f);

        return new Schematic(X, Y, Z, smoothed, props, new CellPos(6, 0, 6), 0.5)
        {
            Name = "kiln-outpost",
            Author = "Kiln (Schematics sample)",
            Description = "a small stone-and-wood outpost",
        };
    }
}
