// Stand-in for UnityEngine.Playables and UnityEngine.Animations: graphs, outputs and playables that record
// what they are told (weights, times, speed). Nothing samples the clips into bones. A default struct is
// not valid.
using System.Collections.Generic;

namespace UnityEngine.Playables
{
    public enum DirectorUpdateMode { GameTime }

    public struct PlayableGraph
    {
        internal sealed class Data
        {
            public bool destroyed, playing;
            public DirectorUpdateMode mode;
            public readonly List<Animations.AnimationPlayableOutput> outputs = new List<Animations.AnimationPlayableOutput>();
        }

        internal Data data;

        public static PlayableGraph Create(string name) { return new PlayableGraph { data = new Data() }; }
        public bool IsValid() { return data != null && !data.destroyed; }
        public void SetTimeUpdateMode(DirectorUpdateMode mode) { data.mode = mode; }
        public void Play() { data.playing = true; }
        public void Destroy() { data.destroyed = true; }
        public Animations.AnimationPlayableOutput GetOutput(int index) { return data.outputs[index]; }
    }
}

namespace UnityEngine.Animations
{
    using UnityEngine.Playables;

    public struct AnimationPlayableOutput
    {
        sealed class Data { public float weight = 1f; public AnimationMixerPlayable source; }
        Data data;

        public static AnimationPlayableOutput Create(PlayableGraph graph, string name, Animator target)
        {
            var output = new AnimationPlayableOutput { data = new Data() };
            graph.data.outputs.Add(output);
            target.playableGraph = graph;
            return output;
        }

        public void SetSourcePlayable(AnimationMixerPlayable source) { data.source = source; }
        public AnimationMixerPlayable GetSourcePlayable() { return data.source; }
        public void SetWeight(float weight) { data.weight = weight; }
        public float GetWeight() { return data.weight; }
    }

    public struct AnimationMixerPlayable
    {
        sealed class Data { public PlayableGraph graph; public AnimationClipPlayable[] inputs; public float[] weights; }
        Data data;

        public static AnimationMixerPlayable Create(PlayableGraph graph, int inputCount)
        {
            return new AnimationMixerPlayable { data = new Data { graph = graph, inputs = new AnimationClipPlayable[inputCount], weights = new float[inputCount] } };
        }

        public bool IsValid() { return data != null && data.graph.IsValid(); }
        /// <summary>
        /// sourceOutputIndex is ignored here. Unity connects that particular output of the source.
        /// </summary>
        public bool ConnectInput(int inputIndex, AnimationClipPlayable source, int sourceOutputIndex) { data.inputs[inputIndex] = source; return true; }
        public AnimationClipPlayable GetInput(int inputIndex) { return data.inputs[inputIndex]; }
        public void SetInputWeight(int inputIndex, float weight) { data.weights[inputIndex] = weight; }
        public float GetInputWeight(int inputIndex) { return data.weights[inputIndex]; }
    }

    public struct AnimationClipPlayable
    {
        sealed class Data { public PlayableGraph graph; public AnimationClip clip; public double time, speed = 1d; public bool footIK, playableIK; }
        Data data;

        public static AnimationClipPlayable Create(PlayableGraph graph, AnimationClip clip)
        {
            return new AnimationClipPlayable { data = new Data { graph = graph, clip = clip } };
        }

        public bool IsValid() { return data != null && data.graph.IsValid(); }
        public AnimationClip GetAnimationClip() { return data.clip; }
        public void SetApplyFootIK(bool value) { data.footIK = value; }
        public void SetApplyPlayableIK(bool value) { data.playableIK = value; }
        public void SetSpeed(double value) { data.speed = value; }
        public void SetTime(double value) { data.time = value; }
        public double GetTime() { return data.time; }
    }
}
