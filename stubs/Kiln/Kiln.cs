// A stand-in for the Kiln mod host and the game server it runs in: only the members that the Schematics
// mod calls, working on local files and an in-memory world. The host's part sets its statics.
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Kiln;

public abstract class Mod
{
    public ModContext Context { get; set; } = null!;
    public virtual void OnLoad() { }
    public virtual void OnUnload() { }
}

/// <summary>What the host hands a mod: its own data folder and the tick scheduler.</summary>
public sealed record ModContext(string DataDirectory, Scheduler Scheduler);

public sealed class Scheduler
{
    private TaskCompletionSource? _next;

    /// <summary>Completes when the host runs the next tick.</summary>
    public Task NextTick() => (_next ??= new()).Task;

    /// <summary>Run by the host: what waits for this tick goes on now. False when nothing waited.</summary>
    public bool Tick()
    {
        var next = _next;
        _next = null;
        next?.SetResult();
        return next is not null;
    }
}

public static class Log
{
    public static void Info(string message) => Console.WriteLine("info: " + message);
    public static void Warn(string message) => Console.WriteLine("warn: " + message);
    public static void Error(Exception ex, string message) => Console.WriteLine($"error: {message}: {ex.Message}");
}

public static class Chat
{
    public static bool Available { get; set; } = true;
    /// <summary>The command families registered with chat.</summary>
    public static List<string> Commands { get; } = [];
}

public sealed class CommandRegistration(string family) : IDisposable
{
    public void Dispose() => Chat.Commands.Remove(family);
}

public static class BuildCommands
{
    public static string SchematicsDirectory { get; set; } = "schematics";

    public static CommandRegistration Register()
    {
        Chat.Commands.Add("schematic");
        return new("schematic");
    }

    public static string SchematicPath(string name) => Path.Combine(SchematicsDirectory, name + ".json");
}

public sealed record TemplateInfo(int Id, string Name);

public static class Spawn
{
    public static bool Available { get; set; } = true;
    public static bool WorldRunning { get; set; }
    /// <summary>The game's template ids by name; the host fills it.</summary>
    public static Dictionary<string, int> Templates { get; } = [];
    public static TemplateInfo? Lookup(string template) => Templates.TryGetValue(template, out var id) ? new(id, template) : null;
}

/// <summary>A cell of terrain; the default one is empty.</summary>
public readonly record struct Voxel(byte Material, byte Fill)
{
    public static Voxel Of(byte material, byte fill) => new(material, fill);
}

public readonly record struct CellPos(int X, int Y, int Z)
{
    public override string ToString() => $"({X}, {Y}, {Z})";
}

public readonly record struct WorldPosition(double X, double Y, double Z);

/// <summary>A prop on a schematic or in the world; positions are in metres.</summary>
public sealed record SchematicProp(int TemplateId, string Name, Vector3 Position, Quaternion Rotation, uint Flags);

public sealed class PasteOptions
{
    /// <summary>Quarter turns about the pivot.</summary>
    public int Rotation { get; init; }
    /// <summary>Whether the host keeps the paste for undo; this stand-in keeps none.</summary>
    public bool Journal { get; init; }
    public string Label { get; init; } = "";
}

/// <summary>Cells stored x fastest, then y, then z, with the props on them.</summary>
public sealed class Schematic(int sizeX, int sizeY, int sizeZ, Voxel[] cells, List<SchematicProp> props, CellPos pivot, double cellSize)
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, IncludeFields = true };

    /// <summary>The file's form: each row along x is a line of "material/fill" cells.</summary>
    private sealed record Data(string? Name, string? Author, string? Description, int SizeX, int SizeY, int SizeZ,
        CellPos Pivot, double CellSize, string[] Rows, List<SchematicProp> Props);

    public string? Name { get; init; }
    public string? Author { get; init; }
    public string? Description { get; init; }
    public int SizeX => sizeX;
    public int SizeY => sizeY;
    public int SizeZ => sizeZ;
    public Voxel[] Cells => cells;
    public List<SchematicProp> Props => props;
    public CellPos Pivot => pivot;
    public double CellSize => cellSize;

    private string Text => JsonSerializer.Serialize(new Data(Name, Author, Description, sizeX, sizeY, sizeZ, pivot, cellSize,
        [.. cells.Chunk(sizeX).Select(row => string.Join(' ', row.Select(v => $"{v.Material}/{v.Fill}")))], props), Json);

    /// <summary>A hash of the content, the same after <see cref="Save"/> then <see cref="Load"/>.</summary>
    public string Hash => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Text)));

    public void Save(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllText(path, Text);
    }

    public static Schematic Load(string path)
    {
        var d = JsonSerializer.Deserialize<Data>(File.ReadAllText(path), Json)!;
        var cells = d.Rows.SelectMany(row => row.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            .Select(cell => cell.Split('/')).Select(v => Voxel.Of(byte.Parse(v[0]), byte.Parse(v[1])));
        return new(d.SizeX, d.SizeY, d.SizeZ, [.. cells], d.Props, d.Pivot, d.CellSize)
        { Name = d.Name, Author = d.Author, Description = d.Description };
    }
}

public sealed record PlacementRecord(string Label, DateTimeOffset PlacedAt);
public sealed record CellStats(int CellsChanged);
public sealed record PasteResult(CellStats Cells, int PropsPlaced, (CellPos Min, CellPos Max) Box);
public sealed record PlaceResult(bool Placed, bool AlreadyPlaced, PlacementRecord? Record, PasteResult? Paste, string? Error);

public static class Build
{
    /// <summary>Cells along each side of the world, from 0.</summary>
    public const int WorldSize = 4096;
    public static bool Available { get; set; } = true;
    public static string WorldDirectory { get; set; } = "world";
    public static Dictionary<CellPos, Voxel> Cells { get; } = [];
    public static List<SchematicProp> Props { get; } = [];

    public static Task<PlaceResult> PlaceOnce(string key, Schematic schematic, WorldPosition at, PasteOptions options)
    {
        var path = Path.Combine(WorldDirectory, "placed.json");
        var records = File.Exists(path) ? JsonSerializer.Deserialize<Dictionary<string, PlacementRecord>>(File.ReadAllText(path))! : [];
        if (records.TryGetValue(key, out var record)) return Task.FromResult(new PlaceResult(false, true, record, null, null));

        // The pivot cell lands on the cell holding `at`; cells and props turn about its centre, as a yaw does.
        var size = schematic.CellSize;
        var origin = new CellPos((int)Math.Floor(at.X / size), (int)Math.Floor(at.Y / size), (int)Math.Floor(at.Z / size));
        var turns = (options.Rotation % 4 + 4) % 4;
        var turn = Quaternion.CreateFromAxisAngle(Vector3.UnitY, turns * MathF.PI / 2);
        var pasted = new Dictionary<CellPos, Voxel>();
        for (var i = 0; i < schematic.Cells.Length; i++)
        {
            int x = i % schematic.SizeX - schematic.Pivot.X, z = i / (schematic.SizeX * schematic.SizeY) - schematic.Pivot.Z;
            for (var t = 0; t < turns; t++) (x, z) = (z, -x);
            pasted[new(origin.X + x, origin.Y + i / schematic.SizeX % schematic.SizeY - schematic.Pivot.Y, origin.Z + z)] = schematic.Cells[i];
        }
        var keys = pasted.Keys;
        (CellPos Min, CellPos Max) box = (new(keys.Min(c => c.X), keys.Min(c => c.Y), keys.Min(c => c.Z)),
            new(keys.Max(c => c.X), keys.Max(c => c.Y), keys.Max(c => c.Z)));
        int[] bounds = [box.Min.X, box.Min.Y, box.Min.Z, box.Max.X, box.Max.Y, box.Max.Z];
        if (bounds.Any(b => b is < 0 or >= WorldSize))
            return Task.FromResult(new PlaceResult(false, false, null, null, $"{box} is out of the world (cells 0 to {WorldSize - 1})"));

        var changed = pasted.Count(c => Cells.GetValueOrDefault(c.Key) != c.Value);
        foreach (var (cell, voxel) in pasted) Cells[cell] = voxel;
        var pivot = new Vector3(schematic.Pivot.X + 0.5f, schematic.Pivot.Y + 0.5f, schematic.Pivot.Z + 0.5f) * (float)size;
        var centre = new Vector3(origin.X + 0.5f, origin.Y + 0.5f, origin.Z + 0.5f) * (float)size;
        Props.AddRange(schematic.Props.Select(p =>
            p with { Position = centre + Vector3.Transform(p.Position - pivot, turn), Rotation = Quaternion.Concatenate(p.Rotation, turn) }));

        records[key] = new(options.Label, DateTimeOffset.UtcNow);
        Directory.CreateDirectory(WorldDirectory);
        File.WriteAllText(path, JsonSerializer.Serialize(records));
        return Task.FromResult(new PlaceResult(true, false, records[key], new(new(changed), schematic.Props.Count, box), null));
    }
}
