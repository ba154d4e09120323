// Stand-in for the Unity engine: Animator with states taken from its controller's clips (Play, crossfades, layers, normalized time), AnimatorStateInfo, AnimationClip, RuntimeAnimatorController.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class AnimationClip : Object
    {
        /// <summary>Length in seconds (settable in the stand-in, where content is built in code).</summary>
        public float length { get; set; } = 1f;
        /// <summary>Settable in the stand-in, where content is built in code.</summary>
        public bool isLooping { get; set; }
        public AnimationClip() { name = ""; }
        /// <summary>No pose data exists in the stand-in, so sampling changes nothing.</summary>
        public void SampleAnimation(GameObject go, float time) { }
    }

    /// <summary>A controller asset: its clips are the states (a clip "a|Idle" is state "Idle"), on layerCount layers.</summary>
    public class RuntimeAnimatorController : Object
    {
        AnimationClip[] clips = new AnimationClip[0];
        /// <summary>Settable in the stand-in, where content is built in code.</summary>
        public AnimationClip[] animationClips { get => (AnimationClip[])clips.Clone(); set => clips = value == null ? new AnimationClip[0] : (AnimationClip[])value.Clone(); }
        /// <summary>Stand-in: the number of layers the controller gives its animators.</summary>
        public int layerCount { get; set; } = 1;
        public RuntimeAnimatorController() { name = ""; }
        internal AnimationClip[] Clips => clips;
    }

    public enum AnimatorCullingMode { AlwaysAnimate = 0 }

    public struct AnimatorStateInfo
    {
        internal string shortName;
        public int shortNameHash { get; internal set; }
        public float normalizedTime { get; internal set; }
        public float length { get; internal set; }
        /// <summary>The clip loops; normalizedTime keeps rising past 1 either way, as in Unity.</summary>
        public bool loop { get; internal set; }
        /// <summary>Matches the state's short name (or a "Layer.name" path ending in it).</summary>
        public bool IsName(string name) => shortName != null && name != null && (name == shortName || name.EndsWith("." + shortName, StringComparison.Ordinal));
    }

    /// <summary>
    /// States are the controller's clips, the first being the default. LateUpdate, run before the others as Unity evaluates
    /// animators after every Update, applies pending Play/CrossFade requests and advances time by deltaTime x speed.
    /// </summary>
    [DefaultExecutionOrder(-32000)]
    public sealed class Animator : Behaviour
    {
        sealed class Layer
        {
            internal int state, next = -1;
            internal float time, nextTime, fade, faded;
            internal float weight;
            internal PlayRequest pending;
        }

        sealed class PlayRequest { internal int state; internal float time; internal bool keepTime; internal float fade = -1f; }

        [SerializeField] RuntimeAnimatorController m_Controller;
        [SerializeField] bool m_ApplyRootMotion;
        [SerializeField] AnimatorCullingMode m_CullingMode;
        float speedValue = 1f;
        Layer[] layers;
        RuntimeAnimatorController layersFor;

        public RuntimeAnimatorController runtimeAnimatorController { get => m_Controller; set { m_Controller = value; layers = null; } }
        public float speed { get => speedValue; set => speedValue = value; }
        public bool applyRootMotion { get => m_ApplyRootMotion; set => m_ApplyRootMotion = value; }
        public AnimatorCullingMode cullingMode { get => m_CullingMode; set => m_CullingMode = value; }
        public int layerCount => m_Controller ? Math.Max(1, m_Controller.layerCount) : 0;

        /// <summary>A stable 32-bit FNV-1a hash of the name (Unity uses its own CRC; only stability matters).</summary>
        public static int StringToHash(string name)
        {
            unchecked
            {
                uint hash = 2166136261;
                foreach (char c in name ?? "") { hash ^= c; hash *= 16777619; }
                return (int)hash;
            }
        }

        static string ShortName(AnimationClip clip)
        {
            string n = clip ? clip.name ?? "" : "";
            int bar = n.LastIndexOf('|');
            return bar >= 0 ? n.Substring(bar + 1) : n;
        }

        Layer[] Layers()
        {
            if (layers != null && layersFor == m_Controller && (m_Controller is null || layers.Length == layerCount)) return layers;
            layersFor = m_Controller;
            layers = new Layer[layerCount];
            for (int i = 0; i < layers.Length; i++) layers[i] = new Layer { weight = i == 0 ? 1f : 0f };
            return layers;
        }

        int FindState(string name)
        {
            if (!m_Controller || name == null) return -1;
            var clips = m_Controller.Clips;
            for (int i = 0; i < clips.Length; i++) if (ShortName(clips[i]) == name) return i;
            return -1;
        }

        int FindState(int hash)
        {
            if (!m_Controller) return -1;
            var clips = m_Controller.Clips;
            for (int i = 0; i < clips.Length; i++) if (StringToHash(ShortName(clips[i])) == hash) return i;
            return -1;
        }

        float Length(int state)
        {
            var clips = m_Controller ? m_Controller.Clips : null;
            return clips != null && state >= 0 && state < clips.Length && clips[state] ? clips[state].length : 0f;
        }

        bool ValidLayer(int layer) => layer >= 0 && layer < Layers().Length;

        /// <summary>Plays a state by name; layer -1 means the first layer; negative infinity keeps the time when the state is already playing.</summary>
        public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity) => Request(FindState(stateName), layer, normalizedTime, -1f);

        /// <summary>Plays a state by hash; hash 0 means the layer's current state.</summary>
        public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity)
        {
            if (stateNameHash == 0)
            {
                int l = layer < 0 ? 0 : layer;
                if (!ValidLayer(l) || !m_Controller || m_Controller.Clips.Length == 0) return;
                var info = layers[l];
                Request(info.pending != null ? info.pending.state : info.next >= 0 ? info.next : info.state, l, normalizedTime, -1f);
                return;
            }
            Request(FindState(stateNameHash), layer, normalizedTime, -1f);
        }

        /// <summary>Fades over fixedTransitionDuration seconds into the state, starting it at fixedTimeOffset seconds.</summary>
        public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration, int layer = -1, float fixedTimeOffset = 0f)
        {
            int state = FindState(stateName);
            if (state < 0) return;
            float length = Length(state);
            Request(state, layer, length > 0f ? fixedTimeOffset / length : 0f, Math.Max(0f, fixedTransitionDuration));
        }

        void Request(int state, int layer, float normalizedTime, float fade)
        {
            if (state < 0) return; // Unity only warns that the state could not be found.
            int l = layer < 0 ? 0 : layer;
            if (!ValidLayer(l)) return;
            bool keep = float.IsNegativeInfinity(normalizedTime);
            layers[l].pending = new PlayRequest { state = state, time = keep ? 0f : normalizedTime, keepTime = keep, fade = fade };
        }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            if (!ValidLayer(layerIndex) || !m_Controller || m_Controller.Clips.Length == 0) return default;
            var l = layers[layerIndex];
            return Info(l.state, l.time);
        }

        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex)
        {
            if (!ValidLayer(layerIndex) || layers[layerIndex].next < 0) return default;
            var l = layers[layerIndex];
            return Info(l.next, l.nextTime);
        }

        AnimatorStateInfo Info(int state, float time)
        {
            string shortName = ShortName(m_Controller.Clips[state]);
            return new AnimatorStateInfo { shortName = shortName, shortNameHash = StringToHash(shortName), normalizedTime = time, length = Length(state), loop = m_Controller.Clips[state].isLooping };
        }

        public bool IsInTransition(int layerIndex) => ValidLayer(layerIndex) && layers[layerIndex].next >= 0;

        public float GetLayerWeight(int layerIndex) => ValidLayer(layerIndex) ? layers[layerIndex].weight : 0f;

        /// <summary>Layer 0's weight is always 1, as in Unity.</summary>
        public void SetLayerWeight(int layerIndex, float weight) { if (ValidLayer(layerIndex) && layerIndex > 0) layers[layerIndex].weight = weight; }

        /// <summary>Back to the default state (the first clip) at time 0 on every layer, dropping transitions and requests.</summary>
        public void Rebind() { layers = null; Layers(); }

        public void Update(float deltaTime)
        {
            if (!m_Controller || m_Controller.Clips.Length == 0) return;
            float step = deltaTime * speedValue;
            foreach (var l in Layers())
            {
                if (l.pending != null)
                {
                    var r = l.pending; l.pending = null;
                    int playing = l.next >= 0 ? l.next : l.state;
                    float time = r.keepTime ? (playing == r.state ? (l.next >= 0 ? l.nextTime : l.time) : 0f) : r.time;
                    if (r.fade > 0f) { l.next = r.state; l.nextTime = time; l.fade = r.fade; l.faded = 0f; }
                    else { l.state = r.state; l.time = time; l.next = -1; }
                }
                float length = Length(l.state);
                if (length > 0f) l.time += step / length;
                if (l.next >= 0)
                {
                    float nextLength = Length(l.next);
                    if (nextLength > 0f) l.nextTime += step / nextLength;
                    l.faded += step;
                    if (l.faded >= l.fade) { l.state = l.next; l.time = l.nextTime; l.next = -1; }
                }
            }
        }

        void LateUpdate() => Update(Time.deltaTime);
    }
}
