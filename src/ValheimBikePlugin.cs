using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;

namespace ValheimBikeMod
{
    /// <summary>
    /// The mod's start. Loads the settings and the asset bundle beside the DLL, turns the bundle's bike
    /// into a networked prefab with the mod's components, and registers it with every ZNetScene so the
    /// game can create it by name on each client.
    /// </summary>
    [BepInPlugin(PluginGuid, "Valheim Bike", "1.0.0")]
    public sealed class ValheimBikePlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "ValheimBikeMod";
        public const string BundleFile = "bikebundle";
        public const string PrefabName = "Bicycle";

        public static ManualLogSource Log;
        /// <summary>The rider's clips, found by BikeRiderAnimation by name fragment.</summary>
        public static AnimationClip[] RiderClips;
        /// <summary>The pedalling sounds and radio tracks.</summary>
        public static AudioClip[] AudioClips;

        private GameObject _prefab;

        private void Awake()
        {
            Log = Logger;
            BikeConfig.Init(Config);

            string path = Path.Combine(Path.GetDirectoryName(typeof(ValheimBikePlugin).Assembly.Location), BundleFile);
            AssetBundle bundle = AssetBundle.LoadFromFile(path);
            if (bundle == null)
            {
                Log.LogError("Asset bundle not found: " + path);
                return;
            }
            RiderClips = bundle.LoadAllAssets<AnimationClip>();
            AudioClips = bundle.LoadAllAssets<AudioClip>();
            _prefab = bundle.LoadAsset<GameObject>(PrefabName);
            if (_prefab == null)
            {
                Log.LogError("No '" + PrefabName + "' prefab in " + path);
                return;
            }

            Add<ZNetView>();
            Add<ZSyncTransform>();
            Add<BikeController>();
            Add<BikeVisualController>();
            Add<BikeRiderAnimation>();
            Add<BikeAudio>();
            Add<BikingRadio>();
            Add<BikeMountController>();
        }

        /// <summary>The audio clips whose lower-cased names hold the fragment, in bundle order.</summary>
        internal static List<AudioClip> AudioClipsWith(string fragment)
        {
            var found = new List<AudioClip>();
            if (AudioClips != null)
                foreach (AudioClip clip in AudioClips)
                    if (clip != null && clip.name.ToLowerInvariant().Contains(fragment)) found.Add(clip);
            return found;
        }

        private void Add<T>() where T : Component
        {
            if (!_prefab.GetComponent<T>()) _prefab.AddComponent<T>();
        }

        private void Update()
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene != null && _prefab != null && scene.GetPrefab(_prefab.name) == null)
                scene.m_prefabs.Add(_prefab);
        }

        private void LateUpdate()
        {
            BikeRiderAnimation.PoseActiveRiders();
        }
    }
}
