using System.Collections.Generic;
using UnityEngine;

namespace ValheimBikeMod
{
    /// <summary>
    /// The pedalling sound: silent when coasting, one looping clip while pedalling and another while
    /// sprinting. The clips are found among the bundle's AudioClips by lower-case name fragment.
    /// </summary>
    public sealed class BikeAudio : MonoBehaviour
    {
        [Header("Clips (lower-case name fragments)")]
        public string pedalFragment = "pedal";
        public string sprintFragment = "sprint";

        private int _mode;

        public AudioSource Source { get; private set; }

        private void Awake()
        {
            Source = gameObject.AddComponent<AudioSource>();
            Source.loop = true;
        }

        /// <summary>Pedal mode: 0 coast (silent), 1 pedal, 2 sprint. The same mode again changes nothing.</summary>
        public void SetMode(int mode)
        {
            if (mode == _mode) return;
            _mode = mode;
            Source.Stop();
            if (mode == 0) return;
            List<AudioClip> clips = ValheimBikePlugin.AudioClipsWith(mode == 2 ? sprintFragment : pedalFragment);
            Source.clip = clips.Count > 0 ? clips[0] : null;
            Source.Play();
        }
    }
}
