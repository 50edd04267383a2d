using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValheimHouseholds.Tests
{
    /// <summary>
    /// Starts the plug-in once per test run, as the example does, in a temporary BepInEx folder.
    /// The game's state is static, so the tests run one at a time.
    /// </summary>
    public sealed class GameFixture
    {
        public BaseUnityPlugin Plugin { get; }
        public string ConfigDir { get; }
        public List<string> LogLines { get; } = new List<string>();

        public GameFixture()
        {
            string root = Path.Combine(Path.GetTempPath(), "vh-tests-" + Guid.NewGuid().ToString("N"));
            ManualLogSource.LineWritten += line => { lock (LogLines) LogLines.Add(line); };
            Plugin = GameLoader.Start(typeof(ValheimHouseholds.Plugin), Path.Combine(root, "BepInEx"));
            ConfigDir = Paths.ConfigPath;
        }

        /// <summary>A fresh session of the given kind with clean data files.</summary>
        public void NewSession(ZNet.SessionType type = ZNet.SessionType.ListenServer, string player = "Host")
        {
            foreach (string file in new[] { "ValheimHouseholds.json", "HouseholdChestDeposits.json", "FreezeState.json" })
                File.Delete(Path.Combine(ConfigDir, file));
            HouseholdData.Load();
            ZNet.StartSession(type, player);
            EngineHost.RunFrames(2);
        }

        /// <summary>Types the line into the in-game console and returns the lines it printed.</summary>
        public List<string> Run(string line)
        {
            int before = GameLoader.Console.Lines.Count;
            GameLoader.Console.TryRunCommand(line);
            EngineHost.RunFrames(3);
            return GameLoader.Console.Lines.Skip(before).ToList();
        }
    }

    [CollectionDefinition("Game")]
    public sealed class GameCollection : ICollectionFixture<GameFixture> { }
}
