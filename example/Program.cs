/*
 * Does what BepInEx and the game do for the plug-in, and no more. Sets the BepInEx root
 * folder, starts the stand-in game on its menu scene, has the chainloader create Mayhem.Plugin,
 * then runs frames at about 60 a second until Application.Quit or the optional frame limit.
 * Usage: dotnet run --project example -- <root> [frames]
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.SceneManagement;

if (args.Length < 1)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- <root> [frames]");
    return 1;
}
Paths.BepInExRootPath = Path.GetFullPath(args[0]);
long frames = args.Length > 1 ? long.Parse(args[1]) : long.MaxValue;
GameContent.Register();
SceneManager.LoadScene(0, LoadSceneMode.Single);
Chainloader.LoadPlugins(typeof(Mayhem.Plugin).Assembly);
const float frameTime = 1f / 60f;
var clock = Stopwatch.StartNew();
for (long frame = 0; frame < frames && !Application.QuitRequested; frame++)
{
    EngineLoop.RunFrame(frameTime);
    var ahead = TimeSpan.FromSeconds((frame + 1) * frameTime) - clock.Elapsed;
    if (ahead > TimeSpan.Zero) Thread.Sleep(ahead);
}
return 0;
