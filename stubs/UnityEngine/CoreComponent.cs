// Stand-in for Unity (UnityEngine): Component, Behaviour, MonoBehaviour with coroutines, yield instructions and Camera.
using System;
using System.Collections;
using System.Collections.Generic;
using StandIn;

namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject go;
        // Engine lifecycle state.
        internal Engine.LifeInfo life;
        internal bool awoken, started, enableSent;
        internal List<Coroutine> routines;

        public GameObject gameObject => go;
        public Transform transform => ReferenceEquals(go, null) ? null : go.m_Transform;

        public T GetComponent<T>() => go.GetComponent<T>();
        public Component GetComponent(Type type) => go.GetComponent(type);
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public T GetComponentInChildren<T>() => go.GetComponentInChildren<T>(false);
        public T[] GetComponentsInChildren<T>() => go.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => go.GetComponentInParent<T>();

        /// <summary>Enabled as far as the lifecycle goes (plain components have no enabled switch of their own here).</summary>
        internal virtual bool LifeEnabled => true;
    }

    public class Behaviour : Component
    {
        internal bool m_Enabled = true;
        /// <summary>Toggling calls OnEnable/OnDisable when the object is active in hierarchy.</summary>
        public bool enabled
        {
            get => m_Enabled;
            set { if (m_Enabled == value) return; m_Enabled = value; Engine.EnabledChanged(this); }
        }
        internal override bool LifeEnabled => m_Enabled;
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>Runs the routine up to its first yield now; it then resumes per its yield values.</summary>
        public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(this, routine);
    }

    public class YieldInstruction { }

    /// <summary>Handle of a running coroutine; yielding it waits until it finishes.</summary>
    public sealed class Coroutine : YieldInstruction
    {
        internal Component owner;
        internal readonly List<IEnumerator> stack = new List<IEnumerator>();
        internal bool finished;
        internal int resumeFrame;
        internal double resumeTime;
        internal int endOfFrame = -1;
        internal Coroutine waitFor;
        internal Coroutine() { }
        internal void Stop() { finished = true; stack.Clear(); owner?.routines?.Remove(this); }
    }

    /// <summary>Waits the given seconds of scaled time (Time.time).</summary>
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    /// <summary>Resumes after LateUpdate, at the end of the frame.</summary>
    public sealed class WaitForEndOfFrame : YieldInstruction { }

    /// <summary>No camera renders in the stand-in: Camera.main is null.</summary>
    public sealed class Camera : Behaviour
    {
        public static Camera main => null;
    }
}
