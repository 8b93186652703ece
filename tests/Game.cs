using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using RoR2;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace KangMod.Tests
{
    /// <summary>
    /// Starts the stand-in game once per test run, as the host does: the loader starts Plugin from
    /// the mod's assembly, then the game loads its content and shows the title scene.
    /// </summary>
    public static class Game
    {
        static bool started;
        public static string Root { get; private set; }
        /// <summary>Every line the loader, the mod and the game logged since the start.</summary>
        public static readonly System.Collections.Generic.List<string> Log = new System.Collections.Generic.List<string>();

        public static void Start()
        {
            if (started) return;
            started = true;
            Root = Path.Combine(Path.GetTempPath(), "kangmod-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Root);
            Paths.HostSetRoot(Root);
            BepInEx.Logging.Logger.HostMessage += (level, source, message) => Log.Add(message);
            Application.logMessageReceived += (condition, stack, type) => Log.Add(condition);
            Chainloader.HostStart(typeof(Plugin).Assembly);
            RoR2Application.HostLoad();
            HostGame.ShowTitle();
        }

        public static Plugin Plugin => Chainloader.ManagerObject.GetComponent<Plugin>();
    }
}
