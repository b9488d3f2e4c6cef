// Stand-in for UnityEngine's Animator, AnimationClip and audio. The Animator finds humanoid bones by
// name and, each frame before LateUpdate, writes its pose: with no clip sampling (the engine's work), the
// rest pose it first saw. An AudioSource keeps its clip, loop and volume and whether it plays; no sound is made.
using System.Collections.Generic;
using UnityEngine.Playables;

namespace UnityEngine
{
    public enum HumanBodyBones
    {
        Hips, Spine, Chest, UpperChest, Neck, Head,
        LeftUpperLeg, LeftLowerLeg, LeftFoot, RightUpperLeg, RightLowerLeg, RightFoot,
        LeftUpperArm, LeftLowerArm, LeftHand, RightUpperArm, RightLowerArm, RightHand
    }

    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms }
    public enum AnimatorUpdateMode { Normal, AnimatePhysics }

    public class Animator : Behaviour
    {
        internal static readonly List<Animator> all = new List<Animator>();
        Dictionary<Transform, KeyValuePair<Vector3, Quaternion>> rest;

        public AnimatorCullingMode cullingMode { get; set; } = AnimatorCullingMode.CullUpdateTransforms;
        public AnimatorUpdateMode updateMode { get; set; }
        /// <summary>The graph whose output drives this Animator.</summary>
        public PlayableGraph playableGraph { get; internal set; }

        /// <summary>A humanoid has a Hips bone.</summary>
        public bool isHuman { get { return GetBoneTransform(HumanBodyBones.Hips) != null; } }

        /// <summary>The descendant named after the bone, or null.</summary>
        public Transform GetBoneTransform(HumanBodyBones bone)
        {
            string boneName = bone.ToString();
            foreach (Transform t in GetComponentsInChildren<Transform>(true))
                if (t != transform && t.name == boneName) return t;
            return null;
        }

        internal override void OnWake()
        {
            rest = new Dictionary<Transform, KeyValuePair<Vector3, Quaternion>>();
            all.Add(this);
        }

        internal void Evaluate()
        {
            foreach (Transform t in GetComponentsInChildren<Transform>(true))
            {
                if (t == transform) continue;
                KeyValuePair<Vector3, Quaternion> pose;
                if (!rest.TryGetValue(t, out pose)) rest[t] = new KeyValuePair<Vector3, Quaternion>(t.localPosition, t.localRotation);
                else { t.localPosition = pose.Key; t.localRotation = pose.Value; }
            }
        }
    }

    public class AnimationClip : Object
    {
        public float length { get; internal set; }
        public bool isHumanMotion { get; internal set; }
    }

    public class AudioClip : Object { }

    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public bool loop { get; set; }
        public float volume { get; set; } = 1f;
        public bool isPlaying { get; private set; }
        public void Play() { isPlaying = clip != null; }
        public void Stop() { isPlaying = false; }
    }
}
