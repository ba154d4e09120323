// Stand-in for Unity's player loop: simulated time, the lifecycle messages, coroutines and deferred destruction.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

namespace StandIn
{
    /// <summary>
    /// The frame loop: fixed steps of 0.02 s as they fall due, then frames of 1/60 s (Update, coroutines, LateUpdate,
    /// end-of-frame coroutines, pending Destroy). Exceptions from lifecycle methods and coroutines are printed and kept.
    /// </summary>
    public static class Engine
    {
        /// <summary>Every exception a lifecycle method or coroutine threw, in order.</summary>
        public static readonly List<Exception> Exceptions = new List<Exception>();

        /// <summary>
        /// Every frame is exactly 1/60 s, where Unity's frame time varies from frame to frame; 0.02
        /// s is Unity's default fixed timestep.
        /// </summary>
        internal const double FrameDelta = 1.0 / 60.0, FixedDelta = 0.02;
        internal static int frameCount, fixedCount;
        internal static bool inFixed;
        private static double targetTime;
        private enum Phase { Idle, Fixed, Update, Coroutines, Late, EndOfFrame, Destroy }
        private static Phase phase = Phase.Idle;

        private static GameObject prefabs;
        /// <summary>A kept, inactive object: prefabs (bundle assets, R2API clones, the game's content) live under it and never wake.</summary>
        internal static Transform Prefabs
        {
            get
            {
                // Unity keeps prefab assets outside any scene; here they are ordinary objects,
                // kept out of the loop only because this root is inactive and never destroyed.
                if (!prefabs) { prefabs = new GameObject("StandIn prefabs"); prefabs.SetActive(false); Object.DontDestroyOnLoad(prefabs); }
                return prefabs.transform;
            }
        }

        internal static float FrameTime => (float)(frameCount * FrameDelta);
        internal static float FixedTime => (float)(fixedCount * FixedDelta);

        /// <summary>Runs simulated time forward by <paramref name="seconds"/> (whole frames of 1/60 s).</summary>
        public static void Step(float seconds)
        {
            // Time advances only in whole frames and the remainder carries over: from frame 0,
            // Step(0.02) runs one frame (0.0167 s) and keeps about 0.0033 s, so a second
            // Step(0.02) reaches 0.04 and runs frame 2.
            if (targetTime < frameCount * FrameDelta) targetTime = frameCount * FrameDelta;
            targetTime += seconds;
            while ((frameCount + 1) * FrameDelta <= targetTime + 1e-7) Frame();
        }

        /// <summary>Runs one frame of 1/60 s, with the fixed steps that fall due before it.</summary>
        public static void Frame()
        {
            if (phase != Phase.Idle) throw new InvalidOperationException("Engine.Frame called from inside a frame.");
            frameCount++;
            try
            {
                phase = Phase.Fixed;
                while ((fixedCount + 1) * 6 <= frameCount * 5)
                {
                    fixedCount++;
                    inFixed = true;
                    try { RunStarts(); RunFixedUpdate(); }
                    finally { inFixed = false; }
                }
                phase = Phase.Update; RunStarts(); RunUpdate();
                phase = Phase.Coroutines; RunCoroutines(false);
                phase = Phase.Late; RunLateUpdate();
                phase = Phase.EndOfFrame; RunCoroutines(true);
                phase = Phase.Destroy; RunDestroys();
            }
            finally { phase = Phase.Idle; }
        }

        // ---------------- registries ----------------
        private static readonly HashSet<GameObject> objects = new HashSet<GameObject>(ReferenceEqualityComparer.Instance);
        internal static readonly List<Collider> colliders = new List<Collider>();
        private static readonly List<Component> scripts = new List<Component>(), pendingStart = new List<Component>();
        private static Component[] fixedScripts, updateScripts, lateScripts;
        private static bool scriptsDirty;
        private static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly List<(Object obj, double due)> pendingDestroy = new List<(Object, double)>();

        internal static void RegisterObject(GameObject go) => objects.Add(go);
        internal static IEnumerable<GameObject> LiveObjects() { foreach (GameObject go in new List<GameObject>(objects)) if (!go.destroyed) yield return go; }

        /// <summary>Enters a component into the loop's lists (no messages).</summary>
        internal static void Register(Component c)
        {
            c.life = Life(c.GetType());
            if (c is Collider col) colliders.Add(col);
            if (!c.life.Any) return;
            InsertOrdered(scripts, c);
            InsertOrdered(pendingStart, c);
            scriptsDirty = true;
        }

        private static void InsertOrdered(List<Component> list, Component c)
        {
            int lo = 0, hi = list.Count;
            // Scripts of equal order keep the order they registered in; Unity leaves that order
            // unspecified and also takes execution order from project settings, which this stub
            // ignores.
            while (lo < hi) { int mid = (lo + hi) / 2; if (list[mid].life.Order <= c.life.Order) lo = mid + 1; else hi = mid; }
            list.Insert(lo, c);
        }

        private static void Unregister(Component c)
        {
            if (c is Collider col) colliders.Remove(col);
            if (c.life != null && c.life.Any) scriptsDirty = true;
            StopCoroutines(c);
        }

        /// <summary>Per-message arrays of the live scripts in execution order, rebuilt after changes.</summary>
        private static Component[] Scripts(Func<LifeInfo, MethodInfo> pick, ref Component[] cache)
        {
            if (scriptsDirty)
            {
                scripts.RemoveAll(s => s.destroyed);
                fixedScripts = updateScripts = lateScripts = null;
                scriptsDirty = false;
            }
            if (cache == null)
            {
                var list = new List<Component>();
                foreach (Component c in scripts) if (pick(c.life) != null) list.Add(c);
                cache = list.ToArray();
            }
            return cache;
        }

        // ---------------- lifecycle messages ----------------
        internal sealed class LifeInfo
        {
            public MethodInfo Awake, OnEnable, Start, FixedUpdate, Update, LateUpdate, OnDisable, OnDestroy;
            public int Order;
            public bool Any;
        }
        private static readonly Dictionary<Type, LifeInfo> lifeCache = new Dictionary<Type, LifeInfo>();

        internal static LifeInfo Life(Type type)
        {
            lock (lifeCache)
            {
                if (lifeCache.TryGetValue(type, out LifeInfo info)) return info;
                info = new LifeInfo
                {
                    Awake = Find(type, "Awake"), OnEnable = Find(type, "OnEnable"), Start = Find(type, "Start"),
                    FixedUpdate = Find(type, "FixedUpdate"), Update = Find(type, "Update"), LateUpdate = Find(type, "LateUpdate"),
                    OnDisable = Find(type, "OnDisable"), OnDestroy = Find(type, "OnDestroy"),
                    Order = type.GetCustomAttribute<DefaultExecutionOrder>(false)?.order ?? 0,
                };
                info.Any = info.Awake != null || info.OnEnable != null || info.Start != null || info.FixedUpdate != null || info.Update != null
                    || info.LateUpdate != null || info.OnDisable != null || info.OnDestroy != null;
                return lifeCache[type] = info;
            }
        }

        private static MethodInfo Find(Type type, string name)
        {
            for (Type t = type; t != null && t != typeof(Component) && t != typeof(Object) && t != typeof(object); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null && !m.ContainsGenericParameters) return m;
            }
            return null;
        }

        internal static void Report(Exception e)
        {
            // Unity sends such exceptions to its log and keeps none; here each is printed to
            // standard output and also kept in Exceptions.
            Exceptions.Add(e);
            Console.Out.WriteLine(e.ToString());
        }

        private static object Call(object target, MethodInfo m)
        {
            if (m == null) return null;
            try { return m.Invoke(target, BindingFlags.DoNotWrapExceptions, null, null, null); }
            catch (Exception e) { Report(e); return null; }
        }

        internal static void SendAssetMessages(ScriptableObject so)
        {
            LifeInfo l = Life(so.GetType());
            Call(so, l.Awake);
            Call(so, l.OnEnable);
        }

        /// <summary>Awake (once) and OnEnable (when enabled) for a component whose object is active in hierarchy.</summary>
        internal static void Activate(Component c)
        {
            if (c.destroyed || c.life == null) return;
            if (!c.awoken)
            {
                c.awoken = true;
                Call(c, c.life.Awake);
                if (c.destroyed || !c.go.activeInHierarchy) return;
            }
            if (c.LifeEnabled && !c.enableSent)
            {
                c.enableSent = true;
                Call(c, c.life.OnEnable);
            }
        }

        private static void Deactivate(Component c)
        {
            StopCoroutines(c);
            if (c.enableSent && !c.destroyed)
            {
                c.enableSent = false;
                Call(c, c.life?.OnDisable);
            }
        }

        /// <summary>Sends Awake/OnEnable (becoming active) or OnDisable (becoming inactive) through a subtree.</summary>
        internal static void HierarchyActivityChanged(GameObject root, bool active)
        {
            if (root.destroyed) return;
            foreach (Component c in root.components.ToArray())
            {
                if (active) { if (root.activeInHierarchy) Activate(c); }
                else Deactivate(c);
            }
            foreach (Transform child in root.m_Transform.m_Children.ToArray())
                if (!child.go.destroyed && child.go.m_ActiveSelf && (!active || child.go.activeInHierarchy))
                    HierarchyActivityChanged(child.go, active);
        }

        internal static void EnabledChanged(Behaviour b)
        {
            if (b.destroyed || ReferenceEquals(b.go, null) || !b.go.activeInHierarchy) return;
            if (b.m_Enabled) Activate(b);
            else if (b.enableSent) { b.enableSent = false; Call(b, b.life?.OnDisable); }
        }

        private static bool Live(Component c) => !c.destroyed && c.LifeEnabled && c.go.activeInHierarchy;

        private static void RunStarts()
        {
            if (pendingStart.Count == 0) return;
            bool any = false;
            foreach (Component c in pendingStart.ToArray())
            {
                if (c.destroyed) { any = true; continue; }
                if (c.started || !c.awoken || !Live(c)) continue;
                c.started = true; any = true;
                if (c.life.Start == null) continue;
                object r = Call(c, c.life.Start);
                if (r is IEnumerator routine && !c.destroyed && c.go.activeInHierarchy) StartCoroutine(c, routine);
            }
            if (any) pendingStart.RemoveAll(c => c.started || c.destroyed);
        }

        private static void RunFixedUpdate() { foreach (Component c in Scripts(l => l.FixedUpdate, ref fixedScripts)) if (c.started && Live(c)) Call(c, c.life.FixedUpdate); }
        private static void RunUpdate() { foreach (Component c in Scripts(l => l.Update, ref updateScripts)) if (c.started && Live(c)) Call(c, c.life.Update); }
        private static void RunLateUpdate() { foreach (Component c in Scripts(l => l.LateUpdate, ref lateScripts)) if (c.started && Live(c)) Call(c, c.life.LateUpdate); }

        // ---------------- coroutines ----------------
        internal static Coroutine StartCoroutine(Component owner, IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (owner.destroyed || !owner.go.activeInHierarchy)
            {
                // Unity logs this as an error; here it is only printed to standard output, and the
                // caller gets null.
                Console.Out.WriteLine("Coroutine couldn't be started because the the game object '" + owner.name + "' is inactive!");
                return null;
            }
            var co = new Coroutine { owner = owner };
            co.stack.Add(routine);
            (owner.routines ??= new List<Coroutine>()).Add(co);
            coroutines.Add(co);
            Advance(co);
            return co;
        }

        internal static void StopCoroutines(Component owner)
        {
            if (owner.routines == null) return;
            foreach (Coroutine co in owner.routines.ToArray()) co.Stop();
            owner.routines.Clear();
        }

        private static void Advance(Coroutine co)
        {
            while (!co.finished && co.stack.Count > 0)
            {
                IEnumerator top = co.stack[co.stack.Count - 1];
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Report(e); co.Stop(); return; }
                if (co.finished) return;
                if (!moved) { co.stack.RemoveAt(co.stack.Count - 1); continue; }
                object y = top.Current;
                co.resumeFrame = frameCount + 1;
                co.resumeTime = 0;
                switch (y)
                {
                    case WaitForSeconds w: co.resumeTime = TimeNow() + w.seconds; return;
                    case WaitForEndOfFrame _: co.endOfFrame = phase != Phase.Idle && phase < Phase.EndOfFrame ? frameCount : frameCount + 1; return;
                    case Coroutine other: if (!other.finished) co.waitFor = other; return;
                    case IEnumerator nested: co.stack.Add(nested); continue;
                    default: return;
                }
            }
            co.Stop();
        }

        private static double TimeNow() => inFixed ? fixedCount * FixedDelta : frameCount * FrameDelta;

        private static void RunCoroutines(bool endOfFrame)
        {
            if (coroutines.Count == 0) return;
            foreach (Coroutine co in coroutines.ToArray())
            {
                if (co.finished) continue;
                if (Object.IsNull(co.owner) || !co.owner.go.activeInHierarchy) { co.Stop(); continue; }
                if (endOfFrame)
                {
                    if (co.endOfFrame < 0 || co.endOfFrame > frameCount) continue;
                    co.endOfFrame = -1;
                    Advance(co);
                    continue;
                }
                if (co.endOfFrame >= 0) continue;
                if (co.waitFor != null)
                {
                    if (!co.waitFor.finished) continue;
                    co.waitFor = null;
                }
                else if (co.resumeFrame > frameCount || co.resumeTime > frameCount * FrameDelta + 1e-6) continue;
                Advance(co);
            }
            coroutines.RemoveAll(c => c.finished);
        }

        // ---------------- destruction ----------------
        internal static void ScheduleDestroy(Object obj, float delay) => pendingDestroy.Add((obj, TimeNow() + Math.Max(0f, delay)));

        /// <summary>
        /// Unity destroys pending objects after the Update loop and before rendering, so they are
        /// gone by the time end-of-frame coroutines run; here they go only after those coroutines.
        /// Up to eight passes run, so destroys that OnDestroy requests can still happen in the same
        /// frame.
        /// </summary>
        private static void RunDestroys()
        {
            for (int pass = 0; pass < 8 && pendingDestroy.Count > 0; pass++)
            {
                double now = frameCount * FrameDelta + 1e-6;
                var due = new List<Object>();
                pendingDestroy.RemoveAll(p => { if (p.due > now) return false; due.Add(p.obj); return true; });
                if (due.Count == 0) break;
                foreach (Object o in due) if (!o.destroyed) DestroyNow(o);
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj.destroyed) return;
            switch (obj)
            {
                case GameObject go: DestroyGameObject(go); break;
                case Transform t: Console.Out.WriteLine("Can't destroy Transform component of '" + t.name + "'. If you want to destroy the game object, please call 'Destroy' on the game object instead."); break;
                case Component c: DestroyComponent(c); break;
                // Unity sends OnDisable and OnDestroy to a ScriptableObject when it is destroyed;
                // this stub only marks it destroyed.
                default: obj.destroyed = true; break;
            }
        }

        private static void DestroyGameObject(GameObject root)
        {
            var all = new List<GameObject>();
            CollectHierarchy(root, all);
            if (root.activeInHierarchy) HierarchyActivityChanged(root, false);
            foreach (GameObject go in all)
                foreach (Component c in go.components.ToArray())
                    if (c.awoken && !c.destroyed) { c.awoken = false; Call(c, c.life?.OnDestroy); }
            foreach (GameObject go in all)
            {
                foreach (Component c in go.components) { c.destroyed = true; Unregister(c); }
                go.destroyed = true;
                objects.Remove(go);
            }
            root.m_Transform.m_Parent?.m_Children.Remove(root.m_Transform);
        }

        private static void CollectHierarchy(GameObject go, List<GameObject> into)
        {
            if (go.destroyed) return;
            into.Add(go);
            foreach (Transform child in go.m_Transform.m_Children) CollectHierarchy(child.go, into);
        }

        private static void DestroyComponent(Component c)
        {
            if (!ReferenceEquals(c.go, null) && c.go.activeInHierarchy) Deactivate(c);
            if (c.awoken) { c.awoken = false; Call(c, c.life?.OnDestroy); }
            c.destroyed = true;
            c.go?.components.Remove(c);
            Unregister(c);
        }
    }
}
