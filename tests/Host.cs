using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ChaosPolymorph.Tests
{
    /// <summary>Drives the game as the example does: a new world, then console lines.</summary>
    internal static class World
    {
        // The plug-in is loaded with the tests, before any of them touches its settings.
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Load() => GameHost.Boot();

        public static void Start() => GameHost.Boot();

        /// <summary>The lines printed while the given console lines ran.</summary>
        public static List<string> Run(params string[] lines)
        {
            int from = GameHost.Output.Count;
            foreach (var l in lines) GameHost.Command(l);
            return GameHost.Output.Skip(from).ToList();
        }

        public static Player Player => global::Player.m_localPlayer;

        public static List<Character> Creatures(string prefab) =>
            GameHost.Live<Character>().Where(c => Utils.GetPrefabName(c.gameObject) == prefab && !c.IsDead()).ToList();

        public static ZDO Zdo(Character c) => Access.NView(c).GetZDO();

        /// <summary>How many live objects in the scene carry this name.</summary>
        public static int InScene(string name) =>
            UnityEngine.Resources.FindObjectsOfTypeAll<UnityEngine.Transform>().Count(t => t.gameObject.activeInHierarchy && t.name.StartsWith(name));

        public static ItemDrop.ItemData Item(string prefab) =>
            Player.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab.name == prefab);

        /// <summary>A world that also holds a baby, a summoned and an invisible boar.</summary>
        public static void StartWithOddBoars()
        {
            Variant("Boar_Test_Baby", go => go.AddComponent<Growup>());
            Variant("Boar_Test_Summon", go => go.AddComponent<CharacterTimedDestruction>());
            Variant("Boar_Test_Ghost", go => UnityEngine.Object.DestroyImmediate(go.GetComponentInChildren<UnityEngine.Animator>(true)));
            Start();
        }

        static void Variant(string name, Action<UnityEngine.GameObject> change)
        {
            var pm = Jotunn.Managers.PrefabManager.Instance;
            if (pm.GetPrefab(name) != null) return;
            var go = pm.CreateClonedPrefab(name, pm.GetPrefab("Boar"));
            go.GetComponent<CharacterDrop>().m_drops.Clear();
            change(go);
        }

        /// <summary>Whom the creature's AI is after.</summary>
        public static Character Target(Character c) => c.GetBaseAI() is MonsterAI m
            ? HarmonyLib.AccessTools.FieldRefAccess<MonsterAI, Character>("m_targetCreature")(m)
            : HarmonyLib.AccessTools.FieldRefAccess<AnimalAI, Character>("m_target")((AnimalAI)c.GetBaseAI());

        /// <summary>Sets a setting for the test and puts it back afterwards.</summary>
        public static IDisposable Set<T>(ConfigEntry<T> entry, T value)
        {
            T old = entry.Value;
            entry.Value = value;
            return new Undo(() => entry.Value = old);
        }

        sealed class Undo : IDisposable
        {
            readonly Action _undo;
            public Undo(Action undo) { _undo = undo; }
            public void Dispose() => _undo();
        }

        /// <summary>Runs the example in a folder of its own, with the given config file lines.</summary>
        public static string Example(string[] config, string input, params string[] args)
        {
            string dir = Path.Combine(Path.GetTempPath(), "chaospoly-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "BepInEx", "config"));
            File.WriteAllLines(Path.Combine(dir, "BepInEx", "config", "lynx.chaospolymorph.cfg"), config);
            var psi = new ProcessStartInfo("dotnet")
            {
                WorkingDirectory = dir,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Example.dll"));
            foreach (var a in args) psi.ArgumentList.Add(a);
            using var p = Process.Start(psi);
            p.StandardInput.Write(input);
            p.StandardInput.Close();
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            Directory.Delete(dir, true);
            return output;
        }
    }
}
