// The host's part (a stand-in for the game starting up): the loader loads the built plug-in from
// BepInEx/plugins, the game loads its content, shows the title scene and runs its frame loop until
// the game quits or the seconds given on the command line have passed. Config: BepInEx/config/
// under the folder it runs in.
using System;
using System.Globalization;
using System.IO;
using BepInEx.Bootstrap;
using RoR2;
using UnityEngine;

float seconds = args.Length > 0 ? float.Parse(args[0], CultureInfo.InvariantCulture) : 10f;
Chainloader.HostStart(Path.Combine(AppContext.BaseDirectory, "BepInEx", "plugins", "KangMod"));
RoR2Application.HostLoad();
HostGame.ShowTitle();
HostLoop.RunUntil(() => Application.HostQuitRequested, seconds);
System.Console.WriteLine(Application.HostQuitRequested ? "[Host] the game quit" : $"[Host] stopped after {seconds:0.#} s");
