/*
 * Runs the schematics mod end to end through the static Kiln classes Build, Chat and Spawn, with
 * console output captured into a log that the assertions search. Each test gets a fresh temporary
 * directory that serves as both world and schematics folder. Because all of this state is static,
 * the constructor points the paths and prop templates at it and Dispose restores the availability
 * flags, stops the world and clears commands. Start writes an optional config, loads the mod,
 * marks the world running and ticks the scheduler until it reports no more work.
 */
using Kiln;
using Xunit;

namespace Schematics.Tests;

/// <summary>Drives the mod as example/ does; one class, so no test runs in parallel.</summary>
public sealed class ModTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory().FullName;
    private readonly StringWriter _log = new();
    private string Sample => BuildCommands.SchematicPath("kiln-outpost");
    private string Config => Path.Combine(_dir, "schematics.json");

    public ModTests()
    {
        Console.SetOut(_log);
        BuildCommands.SchematicsDirectory = Path.Combine(_dir, "schematics");
        Build.WorldDirectory = _dir;
        Spawn.Templates["Prop_Decoration_T1_Storage_24"] = 1;
        Spawn.Templates["Prop_Torch01_Wall_On_Craftable"] = 2;
    }

    public void Dispose()
    {
        Build.Available = Chat.Available = Spawn.Available = true;
        Spawn.WorldRunning = false;
        Chat.Commands.Clear();
        Directory.Delete(_dir, true);
    }

    private SchematicsMod Load()
    {
        var mod = new SchematicsMod { Context = new(_dir, new()) };
        mod.OnLoad();
        return mod;
    }

    private string Start(string? config = null)
    {
        // The log is cleared so a second Start in the same test sees only its own output, for
        // example the check that a rerun prints no "cells".
        _log.GetStringBuilder().Clear();
        if (config is not null) File.WriteAllText(Config, config);
        var mod = Load();
        Spawn.WorldRunning = true;
        // Tick returns true while work remains, so the empty loop drains the scheduler.
        while (mod.Context.Scheduler.Tick()) { }
        return _log.ToString();
    }

    [Fact]
    public void Writes_sample_and_config_once_the_world_runs()
    {
        var mod = Load();
        // A tick before the world runs must write neither the sample nor the config.
        mod.Context.Scheduler.Tick();
        Assert.False(File.Exists(Config) || File.Exists(Sample));
        Spawn.WorldRunning = true;
        mod.Context.Scheduler.Tick();
        Assert.Contains("(13x10x13 cells, 3 props)", _log.ToString());
        Assert.Equal(SchematicsMod.Outpost().Hash, Schematic.Load(Sample).Hash);
        Assert.Contains("\"outposts\": []", File.ReadAllText(Config));

        // Edits the written sample, so the next run must log "wrote" again yet place and fail
        // nothing.
        File.WriteAllText(Sample, File.ReadAllText(Sample).Replace("143/255", "1/255"));
        var log = Start("null");
        Assert.Contains("wrote", log);
        Assert.DoesNotContain("placed", log);
        Assert.DoesNotContain("failed", log);
    }

    [Fact]
    public void Places_each_outpost_once()
    {
        var log = Start("""{ /* two */ "outposts": [{ "key": "a", "at": [10, 0, 10] }, { "key": "b", "at": [30, 0, 30], "rotation": 90, },], }""");
        // The world position 10 at cell size 0.5 is cell 20, and minus pivot 6 that gives 14.
        // Adding 13 − 1 gives 26, and y spans 0..9.
        Assert.Contains("placed outpost 'a' (1255 cells, 3 props) at ((14, 0, 14), (26, 9, 26))", log);
        Assert.Equal(Voxel.Of(155, 0), Build.Cells[new(54, 1, 60)]);
        // With no config argument, the file from the previous Start is reused.
        log = Start();
        Assert.Contains("'a' is already in this world (placed 2", log);
        Assert.DoesNotContain("cells", log);
    }

    [Fact]
    public void Skips_bad_entries_and_stops_at_an_exception()
    {
        // The entries are a missing key, a two-number "at", an out-of-world origin and a missing
        // schematic, whose exception stops the entries after it.
        var log = Start("""{ "outposts": [{ "at": [1, 2, 3] }, { "key": "two", "at": [1, 2] }, { "key": "far", "at": [-1, 0, 0] }, { "key": "gone", "schematic": "missing", "at": [90, 0, 90] }, { "key": "after", "at": [120, 0, 120] }] }""");
        Assert.Contains("outpost '' needs a key", log);
        Assert.Contains("outpost 'two' needs a key", log);
        Assert.Contains("start failed", log);
        Assert.DoesNotContain("'after'", log);
        // 'far' works out as x: −2 − 6 = −8 up to 4 and z: 0 − 6 = −6 up to 6.
        Assert.Contains("'far' not placed: ((-8, 0, -6), (4, 9, 6)) is out of the world", Start());
    }

    [Fact]
    public void Registers_commands_only_with_build_and_chat()
    {
        Build.Available = false;
        Assert.Contains("kiln.build is unavailable", Start());
        Assert.False(File.Exists(Sample));
        Assert.Empty(Chat.Commands);
        Build.Available = true;
        Chat.Available = false;
        Load();
        Assert.Empty(Chat.Commands);
        Chat.Available = true;
        // OnUnload must remove the command that loading registered.
        Load().OnUnload();
        Assert.Empty(Chat.Commands);
        Load();
        Assert.Equal(["schematic"], Chat.Commands);
    }

    [Fact]
    public void Outpost_has_its_walls_roof_smoothing_and_props()
    {
        var outpost = SchematicsMod.Outpost();
        // x varies fastest, then y, then z, so At(12, 5, 6) reads index (6·10 + 5)·13 + 12 = 857.
        Voxel At(int x, int y, int z) => outpost.Cells[(z * 10 + y) * 13 + x];
        Assert.Equal((13, 10, 13, new CellPos(6, 0, 6), 0.5, 3), (outpost.SizeX, outpost.SizeY, outpost.SizeZ, outpost.Pivot, outpost.CellSize, outpost.Props.Count));
        Assert.Equal([Voxel.Of(155, 255), Voxel.Of(143, 255), default, Voxel.Of(143, 0), Voxel.Of(169, 255), Voxel.Of(169, 255), Voxel.Of(169, 255), Voxel.Of(143, 0)],
            [At(6, 0, 6), At(12, 5, 6), At(6, 2, 0), At(0, 3, 6), At(0, 7, 0), At(10, 8, 2), At(8, 9, 4), At(1, 1, 5)]);
        // Without Spawn, building the outpost yields no props.
        Spawn.Available = false;
        Assert.Empty(SchematicsMod.Outpost().Props);
    }
}
