using System.Collections.Generic;
using UnityEngine;

namespace ValheimBikeMod
{
    /// <summary>
    /// The bike's radio: its tracks are the bundle's AudioClips whose names hold the radio fragment, in
    /// name order. It plays the current track (looping) while ridden, unless the rider switched it off.
    /// </summary>
    public sealed class BikingRadio : MonoBehaviour
    {
        public string radioFragment = "radio";
        [Range(0f, 1f)] public float startVolume = 0.5f;

        private List<AudioClip> _tracks;
        private int _track;
        private bool _off;

        public AudioSource Source { get; private set; }

        private void Awake()
        {
            Source = gameObject.AddComponent<AudioSource>();
            Source.loop = true;
            Source.volume = startVolume;
            _tracks = ValheimBikePlugin.AudioClipsWith(radioFragment);
            _tracks.Sort((a, b) => string.CompareOrdinal(a.name, b.name));
        }

        public void OnMounted()
        {
            if (!_off) Play();
        }

        public void OnDismounted()
        {
            Source.Stop();
        }

        /// <summary>Switches the radio on and plays the next track, after the last the first.</summary>
        public void Next()
        {
            _off = false;
            if (_tracks.Count > 0) _track = (_track + 1) % _tracks.Count;
            Play();
        }

        public void RadioOff()
        {
            _off = true;
            Source.Stop();
        }

        public void VolumeUp() { Source.volume = Mathf.Clamp01(Source.volume + 0.1f); }
        public void VolumeDown() { Source.volume = Mathf.Clamp01(Source.volume - 0.1f); }

        private void Play()
        {
            if (_tracks.Count == 0) return;
            Source.clip = _tracks[_track];
            Source.Play();
        }
    }
}
