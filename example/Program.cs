// Plays the Kiln host's part: loads the Schematics mod on the stand-in, with its files in the server folder.
using Kiln;
using Schematics;

var server = args.Length > 0 ? args[0] : "server";
BuildCommands.SchematicsDirectory = Path.Combine(server, "schematics");
Build.WorldDirectory = Path.Combine(server, "world");
Spawn.Templates["Prop_Decoration_T1_Storage_24"] = 1024;
Spawn.Templates["Prop_Torch01_Wall_On_Craftable"] = 1031;

var mod = new SchematicsMod { Context = new(Path.Combine(server, "mods", "schematics"), new()) };
mod.OnLoad();
Console.WriteLine("chat commands: " + string.Join(", ", Chat.Commands));
for (var i = 0; i < 3; i++) mod.Context.Scheduler.Tick();
Spawn.WorldRunning = true;
while (mod.Context.Scheduler.Tick()) { }
mod.OnUnload();
