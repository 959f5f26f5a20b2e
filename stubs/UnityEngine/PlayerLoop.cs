// A plain stand-in for the Unity engine: the player loop and coroutines. Boot calls the game's editor
// [InitializeOnLoadMethod] methods, then its [RuntimeInitializeOnLoadMethod] ones in Unity's order; each Frame then
// runs 1/Time.captureFramerate s while that is set, else 1/60 s: Start, Update, coroutines, LateUpdate, OnGUI, end
// of frame, destroys. An exception in any of them is logged to standard error and the frame goes on; a coroutine
// that threw ends there. Application.Quit ends the run.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
namespace UnityEngine
{
    public class YieldInstruction {}
    public sealed class WaitForSeconds : YieldInstruction { internal readonly float s; public WaitForSeconds(float seconds) { s = seconds; } }
    public sealed class WaitForSecondsRealtime : YieldInstruction { internal readonly float s; public WaitForSecondsRealtime(float time) { s = time; } }
    public sealed class WaitForEndOfFrame : YieldInstruction {}

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal bool done;
        internal object wait;
        internal float until;
        internal int frame = -1;
        internal readonly List<Coroutine> waiters = new List<Coroutine>();
    }

    public static class PlayerLoop
    {
        const float FrameTime = 1f / 60f;
        static readonly List<MonoBehaviour> scripts = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> running = new List<Coroutine>();
        internal static readonly List<Object> doomed = new List<Object>();
        static readonly List<(float at, Action act)> timers = new List<(float, Action)>();

        public static bool Quit => Application.quit;

        // Starts the game afresh: unloads what runs, then calls the methods of the game's assembly that the editor
        // calls as it loads ([InitializeOnLoadMethod]), then those that play calls ([RuntimeInitializeOnLoadMethod]):
        // SubsystemRegistration, BeforeSceneLoad, then AfterSceneLoad (the default).
        public static void Boot(Assembly game)
        {
            foreach (var g in GameObject.roots.ToArray()) if (g.inWorld) g.Kill();
            scripts.Clear(); running.Clear(); doomed.Clear(); timers.Clear();
            Application.quit = false;
            Time.timeScale = 1f;
            Time.captureFramerate = 0;
            var methods = game.GetTypes().SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)).ToList();
            foreach (var m in methods.Where(m => m.IsDefined(typeof(UnityEditor.InitializeOnLoadMethodAttribute))))
                try { m.Invoke(null, null); } catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
            var calls = methods.Select(m => (m, a: m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>())).Where(x => x.a != null).ToList();
            foreach (var when in new[] { RuntimeInitializeLoadType.SubsystemRegistration, RuntimeInitializeLoadType.BeforeSceneLoad, RuntimeInitializeLoadType.AfterSceneLoad })
                foreach (var (m, a) in calls)
                    if (a.loadType == when)
                        try { m.Invoke(null, null); } catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        // Runs the frames of the given seconds of game time (at least one frame), or of real time while the
        // game's time is stopped (time scale 0), or until the game quits.
        public static void Run(float seconds)
        {
            float end = Time.time + seconds - 1e-4f, endReal = Time.unscaledTime + seconds - 1e-4f;
            do Frame(); while (!Quit && Time.time < end && (Time.timeScale > 0f || Time.unscaledTime < endReal));
        }

        public static void Frame()
        {
            if (Quit) return;
            Time.frameCount++;
            Time.unscaledDeltaTime = Time.captureFramerate > 0 ? 1f / Time.captureFramerate : FrameTime;
            Time.deltaTime = Time.unscaledDeltaTime * Time.timeScale;
            Time.unscaledTime += Time.unscaledDeltaTime;
            Time.time += Time.deltaTime;
            InputSystem.InputFrame.Next();

            var now = scripts.Where(s => !s.destroyed).OrderBy(s => s.order).ToList();
            foreach (var s in now) if (s.live && !s.started && !s.destroyed) { s.started = true; s.Call("Start"); }
            foreach (var s in now) if (s.live && s.started && !s.destroyed) s.Call("Update");
            foreach (var t in timers.Where(t => t.at <= Time.time).ToList()) { timers.Remove(t); Try(t.act); }
            foreach (var c in running.ToList()) if (!c.done && c.frame != Time.frameCount && !(c.wait is WaitForEndOfFrame) && Ready(c)) Step(c);
            foreach (var s in now) if (s.live && s.started && !s.destroyed) s.Call("LateUpdate");
            GUI.drawn.Clear();
            foreach (var s in now) if (s.live && s.started && !s.destroyed) s.Call("OnGUI");
            foreach (var c in running.ToList()) if (!c.done && c.wait is WaitForEndOfFrame) Step(c);
            foreach (var o in doomed.ToList()) { doomed.Remove(o); Try(() => o.Kill()); }
            scripts.RemoveAll(s => s.destroyed);
        }

        static void Try(Action a) { try { a(); } catch (Exception e) { Debug.LogException(e); } }

        internal static void Add(MonoBehaviour s) => scripts.Add(s);
        internal static void Later(float t, Action act) => timers.Add((Time.time + t, act));

        static bool Ready(Coroutine c)
        {
            switch (c.wait)
            {
                case Coroutine _: return false;
                case WaitForSeconds _: return Time.time >= c.until;
                case WaitForSecondsRealtime _: return Time.unscaledTime >= c.until;
                default: return true;
            }
        }

        internal static Coroutine Begin(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine { owner = owner, routine = routine };
            running.Add(c);
            Step(c);
            return c;
        }

        // Runs a coroutine to its next yield; a nested routine starts at once and this one waits for its end.
        static void Step(Coroutine c)
        {
            while (!c.done)
            {
                c.frame = Time.frameCount;
                object y;
                try
                {
                    if (!c.routine.MoveNext()) { End(c, true); return; }
                    y = c.routine.Current;
                }
                catch (Exception e) { Debug.LogException(e); End(c, true); return; }
                if (y is IEnumerator e2) y = Begin(c.owner, e2);
                c.wait = y;
                if (y is Coroutine child) { if (child.done) continue; child.waiters.Add(c); return; }
                if (y is WaitForSeconds ws) c.until = Time.time + ws.s;
                if (y is WaitForSecondsRealtime wr) c.until = Time.unscaledTime + wr.s;
                return;
            }
        }

        // A coroutine that ends, or throws, resumes those waiting on it; one that is stopped leaves them waiting.
        static void End(Coroutine c, bool resume)
        {
            c.done = true;
            running.Remove(c);
            if (resume) foreach (var w in c.waiters.ToList()) if (!w.done) Step(w);
        }
        internal static void Stop(Coroutine c) => End(c, false);
    }
}
