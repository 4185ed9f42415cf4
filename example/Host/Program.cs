/*
 * Copies the built plugin and its module files into the plugins folder of an example game, loads a
 * world file, creates the single BasePlugin subclass and calls Load. It then reads console
 * commands on a background thread and runs frames at about 30 a second until quit.
 */
using System.Collections.Concurrent;
using System.Reflection;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using StandIn;
using UnityEngine.InputSystem;

// The example host: a world in the stand-in game, the plug-in loaded from the game's plugins
// folder as BepInEx loads it, and about 30 frames a second until `quit`.
var world = args.Length > 0 ? args[0] : "example/world.json";
var game = Path.GetFullPath(args.Length > 1 ? args[1] : "example/game");
// The build artifacts folder comes from assembly metadata with the key "Artifacts".
var artifacts = Assembly.GetEntryAssembly()!
    .GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "Artifacts").Value!;

Paths.SetGameRoot(game);
var folder = Path.Combine(Paths.PluginPath, "NivalisModdingToolkit");
Directory.CreateDirectory(folder);
// Files are overwritten, so every run uses the latest build.
File.Copy(Path.Combine(artifacts, "plugin", "NivalisModdingToolkit.dll"), Path.Combine(folder, "NivalisModdingToolkit.dll"), true);
foreach (var module in Directory.GetFiles(Path.Combine(artifacts, "modules"), "*.module"))
    File.Copy(module, Path.Combine(folder, Path.GetFileName(module)), true);

World.Load(world);
var assembly = Assembly.LoadFrom(Path.Combine(folder, "NivalisModdingToolkit.dll"));
var plugin = (BasePlugin)Activator.CreateInstance(assembly.GetTypes().Single(t => t.IsSubclassOf(typeof(BasePlugin))))!;
plugin.Load();

var commands = new BlockingCollection<string>();
// Reading stdin on its own background thread keeps the frame loop from blocking on input and does
// not hold the process open on exit.
new Thread(() => { while (Console.ReadLine() is { } line) commands.Add(line); }) { IsBackground = true }.Start();
var pendingFrames = 0;
while (true)
{
    var started = DateTime.UtcNow;
    // Commands are taken only while no frames are pending; key and click wait one frame so it sees
    // their input before the next command, and "frames N" holds commands for N frames.
    while (pendingFrames == 0 && commands.TryTake(out var line))
    {
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) continue;
        try
        {
            switch (words[0])
            {
                case "quit": plugin.Unload(); return;
                case "key": Game.Press(words.Skip(1).Select(KeyOf).ToArray()); pendingFrames = 1; break;
                case "mouse": Game.MouseMove(float.Parse(words[1]), float.Parse(words[2])); break;
                case "click": Game.Click(float.Parse(words[1]), float.Parse(words[2])); pendingFrames = 1; break;
                case "frames": pendingFrames = int.Parse(words[1]); break;
                case "gui":
                    foreach (var drawn in Game.Gui) Console.WriteLine($"gui {drawn.Kind} {drawn.Text}");
                    Console.WriteLine($"gui draws {Game.DrawMeshCount}");
                    break;
                default: Console.WriteLine("commands: key K [K…], mouse X Y, click X Y, gui, frames N, quit"); break;
            }
        }
        catch (Exception ex) when (ex is FormatException or IndexOutOfRangeException or ArgumentException)
        {
            Console.WriteLine("bad command: " + line);
        }
    }
    Game.Frame();
    if (pendingFrames > 0) pendingFrames--;
    // Each frame sleeps out the rest of 1/30 s, e.g. a 10 ms frame sleeps about 23.3 ms, and a
    // slow frame does not sleep at all.
    var rest = TimeSpan.FromSeconds(1 / 30.0) - (DateTime.UtcNow - started);
    if (rest > TimeSpan.Zero) Thread.Sleep(rest);
}

// "ctrl" means the left Ctrl key; other names parse without regard to case, and an unknown one
// throws ArgumentException, which the loop reports as a bad command.
static Key KeyOf(string name) => name.ToLowerInvariant() switch
{
    "ctrl" => Key.LeftCtrl,
    _ => Enum.Parse<Key>(name, true),
};
