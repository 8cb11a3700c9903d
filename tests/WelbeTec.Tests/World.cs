using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using KydlCore.Common;
using UnityEngine;
using WelbeTec.Bootstrap;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WelbeTec.Tests
{
    /// <summary>
    /// The plugins loaded as the example loads them, with the config in a fresh folder, and the
    /// game world started. Shared by every test that needs the running mod; each test leaves
    /// the world as it found it (no mount, settings at their defaults).
    /// </summary>
    public sealed class World : IDisposable
    {
        public World()
        {
            Paths.GameRootPath = Path.Combine(Path.GetTempPath(), "welbetec-tests-" + Guid.NewGuid().ToString("N"));
            ManualLogSource.LineWritten += Log.Add;
            Chainloader.Load(typeof(KydlCore.CorePlugin));
            Mod = (Plugin)Chainloader.Load(typeof(Plugin));
            new GameObject("_GameMain").AddComponent<Game>();
            Frames.Step();
        }

        public Plugin Mod { get; }
        public ConfigFile Config => Mod.Config;
        public System.Collections.Generic.List<string> Log { get; } = new System.Collections.Generic.List<string>();

        public string Hook(string call)
        {
            string answer = TestBridge.Call(call);
            Frames.RunSeconds(0.1f);
            return answer;
        }

        public void Wait(float seconds) { Frames.RunSeconds(seconds); }

        public void Set(string section, string key, string value)
        {
            Config[new ConfigDefinition(section, key)].SetSerializedValue(value);
        }

        /// <summary>No mount, no test input, no key held, every setting at its default.</summary>
        public void Fresh()
        {
            TestBridge.Call("WelbeTec.rideReset");
            foreach (KeyCode key in _held) Input.Release(key);
            _held.Clear();
            foreach (ConfigEntryBase entry in Config.Values) entry.BoxedValue = entry.DefaultValue;
            foreach (Player peer in UnityEngine.Object.FindObjectsOfType<Player>()) if (peer != Player.m_localPlayer) UnityEngine.Object.Destroy(peer.gameObject);
            ZRoutedRpc.Peers.Clear();
            Frames.RunSeconds(0.1f);
            Player.m_localPlayer.transform.position = Vector3.zero;
            Log.Clear();
        }

        /// <summary>Presses a key for one frame.</summary>
        public void Tap(KeyCode key)
        {
            Input.Press(key);
            Frames.Step();
            Input.Release(key);
        }

        public void Hold(KeyCode key)
        {
            Input.Press(key);
            _held.Add(key);
        }

        private readonly System.Collections.Generic.List<KeyCode> _held = new System.Collections.Generic.List<KeyCode>();

        /// <summary>A tamed, saddled Lox 10 m ahead, with the local player on it.</summary>
        public Character Ride()
        {
            Fresh();
            Assert.StartsWith("spawned Lox tamed True saddled True", Hook("WelbeTec.mountSpawn Lox 10"));
            Assert.Equal("riding True", Hook("WelbeTec.mountRide"));
            return WelbeTec.Testing.TestHooks.RidingTestHooks.TestMount.GetComponent<Character>();
        }

        public void Dispose()
        {
            Chainloader.UnloadAll();
            ManualLogSource.LineWritten -= Log.Add;
            Directory.Delete(Paths.GameRootPath, true);
        }
    }

    [CollectionDefinition(nameof(World))]
    public sealed class WorldCollection : ICollectionFixture<World> { }
}
