// The host's part, shared by the example and the tests: the game's world (flat ground at 0, water below),
// the stand-in BepInEx loading the plug-in, the local player with a humanoid skeleton, and the bike the
// game creates by name.
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace ValheimBikeMod.Example
{
    public sealed class World
    {
        public Player Player;
        public GameObject Bike;
        public BikeController Controller;
        public BikeMountController Mount;

        /// <summary>Starts the game with its config under root (root/BepInEx/config) and spawns the bike.</summary>
        public static World Create(string root)
        {
            Host.Reset();
            Paths.BepInExRootPath = Path.Combine(root, "BepInEx");
            var main = new GameObject("_GameMain");
            main.AddComponent<ZNetScene>();
            main.AddComponent<ZoneSystem>().m_waterLevel = -3f;
            Chainloader.LoadPlugins(typeof(ValheimBikePlugin).Assembly.Location);
            Host.Step();

            var world = new World { Player = MakePlayer() };
            Player.m_localPlayer = world.Player;
            world.Spawn(world.Player.transform.position + world.Player.transform.forward * 2f);
            return world;
        }

        /// <summary>Creates a bike by name, as the game's spawn command does, and makes it this world's bike.</summary>
        public GameObject Spawn(Vector3 at)
        {
            Bike = Object.Instantiate(ZNetScene.instance.GetPrefab(ValheimBikePlugin.PrefabName), at, Quaternion.identity);
            Controller = Bike.GetComponent<BikeController>();
            Mount = Bike.GetComponent<BikeMountController>();
            Host.Step();                                 // the bike's first frame (Start) passes before anyone gets on
            return Bike;
        }

        /// <summary>Holds the keys for the frames, then lets them go.</summary>
        public static void Hold(int frames, params KeyCode[] keys)
        {
            foreach (KeyCode k in keys) UnityEngine.Input.Hold(k);
            Host.Step(frames);
            foreach (KeyCode k in keys) UnityEngine.Input.Release(k);
        }

        /// <summary>A player standing at the origin, facing +z: collider, body, eye, and an Animator on
        /// "Visual" over bones named after HumanBodyBones.</summary>
        public static Player MakePlayer()
        {
            var go = new GameObject("Player") { layer = LayerMask.NameToLayer("character") };
            go.AddComponent<ZNetView>();
            go.AddComponent<BoxCollider>().size = new Vector3(0.5f, 1.8f, 0.5f);
            go.AddComponent<Rigidbody>().useGravity = false;
            var player = go.AddComponent<Player>();
            player.m_eye = Node("EyePos", go.transform, 0f, 1.7f, 0.1f);
            Transform visual = Node("Visual", go.transform, 0f, 0f, 0f);
            visual.gameObject.AddComponent<Animator>();
            Transform hips = Node("Hips", visual, 0f, 1f, 0f);
            Transform chest = Node("Chest", Node("Spine", hips, 0f, 0.1f, 0f), 0f, 0.2f, 0f);
            Node("Head", Node("Neck", chest, 0f, 0.2f, 0f), 0f, 0.1f, 0f);
            foreach (string side in new[] { "Left", "Right" })
            {
                float s = side == "Left" ? -1f : 1f;
                Node(side + "Foot", Node(side + "LowerLeg", Node(side + "UpperLeg", hips, 0.1f * s, -0.05f, 0f), 0f, -0.45f, 0f), 0f, -0.42f, 0f);
                Node(side + "Hand", Node(side + "LowerArm", Node(side + "UpperArm", chest, 0.18f * s, 0.15f, 0f), 0.28f * s, 0f, 0f), 0.25f * s, 0f, 0f);
            }
            return player;
        }

        static Transform Node(string name, Transform parent, float x, float y, float z)
        {
            Transform t = new GameObject(name).transform;
            t.SetParent(parent, false);
            t.localPosition = new Vector3(x, y, z);
            return t;
        }
    }
}
