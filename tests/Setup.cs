// One world setup for all tests: the example's World (plug-in, ground, player, bike), a fresh config folder,
// and the log captured from standard output.
using System;
using System.IO;
using UnityEngine;
using ValheimBikeMod.Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValheimBikeMod.Tests
{
    public abstract class BikeTest : IDisposable
    {
        readonly TextWriter _stdout = System.Console.Out;
        protected readonly string Root = Path.Combine(Path.GetTempPath(), "bike-test-" + Guid.NewGuid().ToString("N"));
        protected readonly StringWriter Log = new StringWriter();
        protected World W;

        protected BikeTest()
        {
            System.Console.SetOut(Log);
            W = World.Create(Root);
        }

        /// <summary>Starts the game again with these lines in the config file (e.g. "[Riding]\nFallOffBike = true").</summary>
        protected void Restart(string config)
        {
            Host.Reset();
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            File.WriteAllText(ConfigPath, config);
            W = World.Create(Root);
        }

        string ConfigPath => Path.Combine(Root, "BepInEx", "config", ValheimBikePlugin.PluginGuid + ".cfg");
        protected string ConfigText => File.ReadAllText(ConfigPath);

        protected static void Hold(int frames, params KeyCode[] keys) => World.Hold(frames, keys);

        protected bool Use(Player p = null, bool hold = false) => ((Interactable)W.Mount).Interact(p ?? W.Player, hold, false);

        /// <summary>Gets on and waits until the dismount guard is over.</summary>
        protected void Mount()
        {
            Assert.True(Use());
            Host.Step(30);
        }

        protected T Get<T>() => W.Bike.GetComponent<T>();

        /// <summary>Replaces the bike with a new one from the prefab at the origin.</summary>
        protected void Respawn()
        {
            UnityEngine.Object.Destroy(W.Bike);
            W.Spawn(Vector3.zero);
        }

        public void Dispose()
        {
            Host.Reset();
            System.Console.SetOut(_stdout);
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }
}
