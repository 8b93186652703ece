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

        public static void Start()
        {
            if (started) return;
            started = true;
            Root = Path.Combine(Path.GetTempPath(), "kangmod-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Root);
            Paths.HostSetRoot(Root);
            Chainloader.HostStart(typeof(Plugin).Assembly);
            RoR2Application.HostLoad();
            HostGame.ShowTitle();
        }

        public static Plugin Plugin => Chainloader.ManagerObject.GetComponent<Plugin>();
    }
}
