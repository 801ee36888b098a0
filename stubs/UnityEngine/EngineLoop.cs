// Not part of Unity: the stand-in's player loop (frames, lifecycle calls, coroutines, clock, main-thread context) that the example and tests drive.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public static class EngineLoop
    {
        static readonly object _gate = new object();
        static bool _inited;
        static MainThreadContext _context;
        static List<GameObject> _objects = new List<GameObject>();
        static List<MonoBehaviour> _behaviours = new List<MonoBehaviour>();
        static List<Coroutine> _routines = new List<Coroutine>();
        static List<Object> _toDestroy = new List<Object>();
        static readonly Stopwatch _real = Stopwatch.StartNew();
        static double _lastTickReal;
        static bool _quitting;

        internal static float time, deltaTime, unscaledTime, unscaledDeltaTime;
        internal static int frameCount;

        public static bool IsQuitting { get { return _quitting; } }

        // The first thread that uses the engine becomes its main thread (Tick and Reset also claim it).
        internal static void EnsureInit()
        {
            if (_inited) return;
            lock (_gate)
            {
                if (_inited) return;
                _inited = true;
                _context = new MainThreadContext();
                _lastTickReal = _real.Elapsed.TotalSeconds;
                SceneManagement.SceneManager.ResetScenes();
                Install();
            }
        }

        static void Install()
        {
            _context.MainThreadId = Thread.CurrentThread.ManagedThreadId;
            SynchronizationContext.SetSynchronizationContext(_context);
        }

        /// <summary>Destroys every object, drops coroutines, posts, loaded resources and log handlers, rewinds the
        /// clock, clears PlayerPrefs in memory and installs a fresh main-thread context on the calling thread.</summary>
        public static void Reset()
        {
            lock (_gate) _inited = true;
            foreach (GameObject go in _objects.ToArray())
                if (go._transform._parent == null) SafeDestroy(go);
            foreach (Coroutine c in _routines) c.done = true;
            _objects = new List<GameObject>();
            _behaviours = new List<MonoBehaviour>();
            _routines = new List<Coroutine>();
            _toDestroy = new List<Object>();
            Resources.ClearCache();
            PlayerPrefs.ResetMemory();
            Application.ResetStatics();
            SceneManagement.SceneManager.ResetScenes();
            time = deltaTime = unscaledTime = unscaledDeltaTime = 0f;
            frameCount = 0;
            _quitting = false;
            _context = new MainThreadContext();
            Install();
            _lastTickReal = _real.Elapsed.TotalSeconds;
            AfterReset?.Invoke();
        }

        /// <summary>Raised at the end of Reset, so game code that keeps built objects (DataUtil's tables) can rebuild them.</summary>
        public static event Action AfterReset;

        static void SafeDestroy(Object o)
        {
            try { DestroyNow(o); } catch (Exception e) { Debug.LogException(e); }
        }

        /// <summary>One frame advanced by the real time since the previous tick (at most 0.1 s).</summary>
        public static void Tick()
        {
            double now = _real.Elapsed.TotalSeconds;
            Tick((float)Math.Min(0.1, Math.Max(0.0, now - _lastTickReal)));
        }

        /// <summary>One frame advanced by dt seconds.</summary>
        public static void Tick(float dt)
        {
            EnsureInit();
            if (SynchronizationContext.Current != _context) Install();
            _lastTickReal = _real.Elapsed.TotalSeconds;
            frameCount++;
            unscaledDeltaTime = dt;
            unscaledTime += dt;
            // deltaTime is the unscaled step: no time scale is applied, whereas Unity multiplies
            // Time.deltaTime by Time.timeScale.
            deltaTime = dt;
            time += deltaTime;

            _context.RunPending();
            StartPending();
            // FixedUpdate runs exactly once per tick with that frame's step, unlike Unity, which
            // runs it zero or more times per frame at a fixed interval; LateUpdate is never called
            // here.
            Call("FixedUpdate");
            StepRoutines(WaitKind.Fixed);
            StartPending();
            Call("Update");
            StepRoutines(WaitKind.Frame);
            ProcessDestroys();
        }

        /// <summary>Ticks with short real sleeps until cond is true (true) or timeoutSeconds of real time pass (false).</summary>
        public static bool RunUntil(Func<bool> cond, float timeoutSeconds)
        {
            var sw = Stopwatch.StartNew();
            while (true)
            {
                if (cond()) return true;
                if (sw.Elapsed.TotalSeconds >= timeoutSeconds) return false;
                Thread.Sleep(5);
                Tick();
            }
        }

        /// <summary>Advances the clock by seconds in frames of step seconds, without sleeping.</summary>
        public static void RunFor(float seconds, float step = 1f / 30f)
        {
            for (float t = 0f; t < seconds - 1e-5f; t += step) Tick(Math.Min(step, seconds - t));
        }

        /// <summary>Sends OnApplicationPause(paused) to every behaviour of an active object.</summary>
        public static void Pause(bool paused) { Broadcast("OnApplicationPause", paused); }

        /// <summary>Sends OnApplicationQuit to every behaviour of an active object, saves PlayerPrefs and sets the quit flag.</summary>
        public static void Quit()
        {
            if (_quitting) return;
            _quitting = true;
            Broadcast("OnApplicationQuit", null);
            PlayerPrefs.Save();
        }

        static void Broadcast(string method, object arg)
        {
            EnsureInit();
            foreach (MonoBehaviour mb in _behaviours.ToArray())
                if (!mb._destroyed && mb._go.activeInHierarchy) Invoke(mb, method, arg, arg != null);
        }

        // ---- registry ----

        internal static void Register(GameObject go) { _objects.Add(go); }
        internal static void Register(MonoBehaviour mb) { _behaviours.Add(mb); }
        internal static IEnumerable<GameObject> AllObjects() { return _objects.ToArray(); }

        // Active objects and their live components of the type.
        internal static IEnumerable<Object> FindAll(Type type)
        {
            foreach (GameObject go in _objects.ToArray())
            {
                if (go._destroyed || !go.activeInHierarchy) continue;
                if (type.IsInstanceOfType(go)) yield return go;
                foreach (Component c in go._components.ToArray())
                {
                    if (!c._destroyed && type.IsInstanceOfType(c)) yield return c;
                }
            }
        }

        // ---- lifecycle ----

        static readonly Dictionary<string, MethodInfo> _methods = new Dictionary<string, MethodInfo>();

        static MethodInfo Find(Type type, string name, bool withArg)
        {
            string key = type.AssemblyQualifiedName + ":" + name;
            lock (_methods)
            {
                if (_methods.TryGetValue(key, out MethodInfo m)) return m;
                for (Type t = type; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    foreach (MethodInfo mi in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (mi.Name == name && mi.GetParameters().Length == (withArg ? 1 : 0) && !mi.IsGenericMethodDefinition) { m = mi; break; }
                _methods[key] = m;
                return m;
            }
        }

        static object Invoke(MonoBehaviour mb, string name, object arg, bool withArg)
        {
            MethodInfo m = Find(mb.GetType(), name, withArg);
            if (m == null) return null;
            try { return m.Invoke(mb, withArg ? new[] { arg } : null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            catch (Exception e) { Debug.LogException(e); }
            return null;
        }

        // Brings a behaviour's Awake/OnEnable/OnDisable calls in line with its object's state.
        internal static void Refresh(MonoBehaviour mb)
        {
            bool live = !mb._destroyed && mb._go != null && mb._go.activeInHierarchy;
            if (live && !mb._awoken)
            {
                mb._awoken = true;
                Invoke(mb, "Awake", null, false);
                live = !mb._destroyed && mb._go.activeInHierarchy;
            }
            bool on = live && mb.enabled;
            if (on && !mb._onEnabled)
            {
                mb._onEnabled = true;
                Invoke(mb, "OnEnable", null, false);
            }
            else if (!on && mb._onEnabled)
            {
                mb._onEnabled = false;
                Invoke(mb, "OnDisable", null, false);
            }
            if (!live) StopRoutine(mb, null);
        }

        internal static void RefreshTree(GameObject go)
        {
            foreach (Component c in go._components.ToArray())
                if (c is MonoBehaviour mb && !mb._destroyed) Refresh(mb);
            foreach (Transform child in go._transform._children.ToArray()) RefreshTree(child._go);
        }

        static void StartPending()
        {
            foreach (MonoBehaviour mb in _behaviours.ToArray())
            {
                if (mb._started || !mb._onEnabled || mb._destroyed) continue;
                mb._started = true;
                object r = Invoke(mb, "Start", null, false);
                if (r is IEnumerator e && mb.isActiveAndEnabled) mb.StartCoroutine(e);
            }
        }

        static void Call(string method)
        {
            foreach (MonoBehaviour mb in _behaviours.ToArray())
            {
                if (mb._destroyed || !mb._onEnabled || !mb._started) continue;
                if (Find(mb.GetType(), method, false) == null) continue;
                Invoke(mb, method, null, false);
            }
        }

        // ---- destroy ----

        internal static void ScheduleDestroy(Object obj)
        {
            EnsureInit();
            _toDestroy.Add(obj);
        }

        static void ProcessDestroys()
        {
            if (_toDestroy.Count == 0) return;
            List<Object> due = _toDestroy;
            _toDestroy = new List<Object>();
            foreach (Object o in due)
                if (!o._destroyed) SafeDestroy(o);
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj is GameObject go)
            {
                var all = go.GetComponentsInChildren<Component>(true);
                var objs = new List<GameObject>();
                foreach (Component c in all)
                    if (c is Transform t) objs.Add(t._go);
                foreach (Component c in all)
                    if (c is MonoBehaviour mb && mb._onEnabled) { mb._onEnabled = false; Invoke(mb, "OnDisable", null, false); }
                foreach (Component c in all)
                    if (c is MonoBehaviour mb && mb._awoken) Invoke(mb, "OnDestroy", null, false);
                Transform tr = go._transform;
                if (tr._parent != null) { tr._parent._children.Remove(tr); tr._parent = null; }
                foreach (Component c in all) Kill(c);
                foreach (GameObject g in objs) { g._destroyed = true; _objects.Remove(g); }
            }
            else if (obj is Transform)
            {
                Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
            }
            else if (obj is Component comp)
            {
                if (comp is MonoBehaviour mb)
                {
                    if (mb._onEnabled) { mb._onEnabled = false; Invoke(mb, "OnDisable", null, false); }
                    if (mb._awoken) Invoke(mb, "OnDestroy", null, false);
                }
                Kill(comp);
                comp._go?._components.Remove(comp);
            }
            else obj._destroyed = true;
        }

        static void Kill(Component c)
        {
            c._destroyed = true;
            if (c is MonoBehaviour mb)
            {
                StopRoutine(mb, null);
                _behaviours.Remove(mb);
            }
        }

        // ---- coroutines ----

        internal enum WaitKind { None, Frame, Fixed }

        internal static Coroutine StartRoutine(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine { owner = owner };
            c.stack.Push(routine);
            _routines.Add(c);
            Step(c);
            return c;
        }

        // Stops one coroutine of owner, or all of them when one is null.
        internal static void StopRoutine(MonoBehaviour owner, Coroutine one)
        {
            foreach (Coroutine c in _routines.ToArray())
            {
                if (c.owner != owner || c.done) continue;
                if (one != null && c != one) continue;
                c.done = true;
                _routines.Remove(c);
            }
        }

        static void StepRoutines(WaitKind phase)
        {
            foreach (Coroutine c in _routines.ToArray())
            {
                if (c.done) continue;
                if (c.owner._destroyed || !c.owner._go.activeInHierarchy) { c.done = true; _routines.Remove(c); continue; }
                if (c.kind != phase && !(phase == WaitKind.Frame && c.kind == WaitKind.None)) continue;
                if (c.frame >= frameCount) continue;
                if (!Ready(c)) continue;
                Step(c);
            }
        }

        static bool Ready(Coroutine c)
        {
            object w = c.waitOn;
            if (w == null) return true;
            if (w is WaitForSeconds ws) return time >= c.until;
            if (w is CustomYieldInstruction cy) return !cy.keepWaiting;
            if (w is Coroutine other) return other.done;
            if (w is AsyncOperation op) return op.isDone;
            return true;
        }

        // A coroutine waiting on this one resumes in the same frame, like Unity.
        static void Finish(Coroutine c)
        {
            c.done = true;
            _routines.Remove(c);
            foreach (Coroutine w in _routines.ToArray())
                if (!w.done && w.waitOn == c) Step(w);
        }

        // Runs the coroutine until its next real wait; a nested IEnumerator runs first, on the spot.
        static void Step(Coroutine c)
        {
            c.waitOn = null;
            c.kind = WaitKind.None;
            while (!c.done)
            {
                IEnumerator top = c.stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    moved = false;
                    c.stack.Clear();
                }
                if (c.done) return;
                if (!moved)
                {
                    if (c.stack.Count > 0) c.stack.Pop();
                    if (c.stack.Count == 0) { Finish(c); return; }
                    continue;
                }
                object y = top.Current;
                c.frame = frameCount;
                if (y is CustomYieldInstruction cy)
                {
                    if (!cy.keepWaiting) continue;
                    c.waitOn = cy; c.kind = WaitKind.Frame; return;
                }
                if (y is IEnumerator nested) { c.stack.Push(nested); continue; }
                if (y is Coroutine other && other.done) continue;
                if (y is WaitForSeconds ws) c.until = time + ws.m_Seconds;
                c.waitOn = y;
                c.kind = y is WaitForFixedUpdate ? WaitKind.Fixed : WaitKind.Frame;
                return;
            }
        }

        // ---- main-thread context ----

        sealed class MainThreadContext : SynchronizationContext
        {
            internal int MainThreadId;
            readonly ConcurrentQueue<KeyValuePair<SendOrPostCallback, object>> _queue = new ConcurrentQueue<KeyValuePair<SendOrPostCallback, object>>();

            public override void Post(SendOrPostCallback d, object state) { _queue.Enqueue(new KeyValuePair<SendOrPostCallback, object>(d, state)); }

            public override void Send(SendOrPostCallback d, object state)
            {
                if (Thread.CurrentThread.ManagedThreadId == MainThreadId) { d(state); return; }
                using (var done = new ManualResetEventSlim())
                {
                    Post(s => { try { d(s); } finally { done.Set(); } }, state);
                    done.Wait();
                }
            }

            public override SynchronizationContext CreateCopy() { return this; }

            internal void RunPending()
            {
                int n = _queue.Count;
                while (n-- > 0 && _queue.TryDequeue(out var item))
                {
                    try { item.Key(item.Value); }
                    catch (Exception e) { Debug.LogException(e); }
                }
            }
        }
    }
}
