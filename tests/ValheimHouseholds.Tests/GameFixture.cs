using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Threading;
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
        private readonly List<string> _log = new List<string>();

        public GameFixture()
        {
            string root = Path.Combine(Path.GetTempPath(), "vh-tests-" + Guid.NewGuid().ToString("N"));
            ManualLogSource.LineWritten += line => { lock (_log) _log.Add(line); };
            // The ward plug-in is installed, so it is loaded before the plug-in starts.
            System.Reflection.Assembly.Load("WardIsLove");
            Plugin = GameLoader.Start(typeof(ValheimHouseholds.Plugin), Path.Combine(root, "BepInEx"));
            ConfigDir = Paths.ConfigPath;
        }

        /// <summary>The plug-in's log lines so far.</summary>
        public List<string> LogLines
        {
            get { lock (_log) return _log.ToList(); }
        }

        /// <summary>A fresh session of the given kind with clean data files.</summary>
        public void NewSession(ZNet.SessionType type = ZNet.SessionType.ListenServer, string player = "Host")
        {
            if (ValheimHouseholds.Utils.FreezeManager.IsFrozen) ValheimHouseholds.Utils.FreezeManager.SetFrozen(false);
            ConfigValues.LocalDamageImmunityUntilTime = 0f;
            foreach (string file in new[] { "ValheimHouseholds.json", "HouseholdChestDeposits.json", "FreezeState.json" })
                File.Delete(Path.Combine(ConfigDir, file));
            HouseholdData.Load();
            ValheimHouseholds.Chest.ChestState.Reset(0);
            ValheimHouseholds.Utils.GroundsMap.Apply(null);
            InventoryGui.instance.Hide();
            ZNet.StartSession(type, player);
            EngineHost.RunFrames(2);
        }

        /// <summary>
        /// Runs frames until the condition holds or the time-out passes; the retry action runs at
        /// once and again every second (a file edit the watcher's debounce may have dropped).
        /// </summary>
        public static bool WaitUntil(Func<bool> condition, Action retry = null, int timeoutMs = 8000)
        {
            var clock = Stopwatch.StartNew();
            long nextRetry = 0;
            while (clock.ElapsedMilliseconds < timeoutMs)
            {
                if (retry != null && clock.ElapsedMilliseconds >= nextRetry) { retry(); nextRetry += 1000; }
                EngineHost.RunFrame();
                if (condition()) return true;
                Thread.Sleep(50);
            }
            return condition();
        }

        /// <summary>Sets the setting until the result is disposed, then restores its value.</summary>
        public static IDisposable Set<T>(BepInEx.Configuration.ConfigEntry<T> entry, T value)
        {
            T previous = entry.Value;
            entry.Value = value;
            return new Restore(() => entry.Value = previous);
        }

        private sealed class Restore : IDisposable
        {
            private readonly Action _undo;
            public Restore(Action undo) { _undo = undo; }
            public void Dispose() => _undo();
        }

        /// <summary>
        /// Saves a hand edit as an editor does, past the debounce of the last save: one truncating
        /// write, or (emptyFirst) the file emptied and written 300 ms later.
        /// </summary>
        public static void SaveFile(string path, string text, bool emptyFirst = false)
        {
            Thread.Sleep(600);
            if (emptyFirst) { File.WriteAllText(path, ""); Thread.Sleep(300); }
            File.WriteAllText(path, text);
        }

        /// <summary>
        /// Saves a hand edit in place, in one write: the text is padded with spaces to the file's
        /// length, so the file is never seen empty or cut short.
        /// </summary>
        public static void EditFile(string path, string text)
        {
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(text.PadRight((int)new FileInfo(path).Length));
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Write);
            stream.Write(bytes, 0, bytes.Length);
        }

        public static ZPackage Package(params object[] values)
        {
            var pkg = new ZPackage();
            foreach (object v in values)
            {
                if (v is int i) pkg.Write(i);
                else if (v is bool b) pkg.Write(b);
                else if (v is float f) pkg.Write(f);
                else pkg.Write((string)v);
            }
            return pkg;
        }

        /// <summary>The package a peer was sent, as a copy read from its start.</summary>
        public static ZPackage Sent(object[] args) => new ZPackage(((ZPackage)args[0]).GetArray());

        /// <summary>The game's prefab of that name, instantiated in the world at the point.</summary>
        public static GameObject PlaceAt(string prefab, Vector3 at) =>
            UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity);

        /// <summary>A reply package: a count, then that many lines.</summary>
        public static List<string> ReplyLines(object[] args)
        {
            var pkg = Sent(args);
            return Enumerable.Range(0, pkg.ReadInt()).Select(_ => pkg.ReadString()).ToList();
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
