// The start: plays the loader and the game, loads the mod through its MelonInfo, lets the
// startup gate pass, then sends a pulse in each mode through the mod's own menu and prints what
// the mod logged and drew.
using System.Text.RegularExpressions;
using BoneLib.BoneMenu;
using GameHost;
using Il2CppSLZ.Marrow.Pool;
using MelonLoader;
using UnityEngine;

var loader = Loader.Start(Path.Combine(Path.GetTempPath(), "echolocation-example"));
World.Room(12f, 4f, 12f);
World.Prop("Crate", new Vector3(1.5f, .4f, 2f), new Vector3(.8f, .8f, .8f));
AudioPool.Create(8);
World.SpawnRig("Player", Vector3.zero, local: true);
loader.Load(typeof(Echolocation.EcholocationMod).Assembly);
loader.Run(2f);

var mode = Page.Root.Find<EnumElement>("Mode");
foreach (Enum value in Enum.GetValues(mode.Value.GetType()))
{
    // A mode change drops the active state, so the startup gate settles again first.
    mode.Change(value);
    loader.Run(1.5f);
    (Page.Root.Find<FunctionElement>("Send Pulse / Scan") ?? Page.Root.Find<FunctionElement>("Restart Radar Scan")).Press();
    loader.Run(1f);
    int logged = MelonLogger.Lines.Count;
    Page.Root.Find<FunctionElement>("Print Input Levels").Press();
    string dots = MelonLogger.Lines.Skip(logged).Select(l => Regex.Match(l, @"dots=(\d+)")).First(m => m.Success).Groups[1].Value;
    var drawn = Graphics.Draws.GroupBy(d => d.Mesh.name).Select(g => $"{g.Key} x{g.Count()} ({g.Sum(d => d.Vertices)} vertices)");
    Console.WriteLine($"== {value}: live dots={dots}; drawn: {string.Join(", ", drawn)}");
}
loader.Quit();
