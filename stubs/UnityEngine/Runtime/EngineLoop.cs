// Stand-in for the Unity engine: the player loop. Host-facing (not a Unity API): Reset() gives a fresh world,
// Frame() runs one simulated frame, RunSeconds() runs frames for a span of game time; Trace prints engine events.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class EngineLoop
    {
        struct PendingDestroy
        {
            public Object Target;
            public double At;
        }

        static readonly List<PendingDestroy> s_Destroy = new List<PendingDestroy>();

        /// <summary>Prints one line per engine event worth seeing (sound started, ...).</summary>
        public static bool Trace { get; set; }

        /// <summary>Unscaled seconds one Frame() advances (default 1/50 s).</summary>
        public static float FrameDeltaTime { get; set; } = 0.02f;

        /// <summary>Where Trace lines go (Console.Out by default).</summary>
        public static Action<string> TraceWriter { get; set; } = line => Console.WriteLine(line);

        /// <summary>Raised by Reset() after the engine state is cleared, so other stand-ins can drop their statics.</summary>
        public static event Action Resetting;

        /// <summary>Runs after every FixedUpdate pass, before Physics.Simulate (stand-in hook for other stand-ins).</summary>
        public static event Action FixedStepping;

        /// <summary>Runs after Update and the coroutines of a frame, before the animations are sampled and LateUpdate.</summary>
        public static event Action Updated;

        internal static void TraceLine(string line)
        {
            if (Trace) TraceWriter?.Invoke(line);
        }

        /// <summary>Destroys every object (OnDisable/OnDestroy run) and clears time, coroutines, queues and the random seed.</summary>
        public static void Reset(int seed = 0)
        {
            foreach (var go in GameObject.s_All.ToArray())
            {
                if (go.m_Destroyed || go.transform.parent != null) continue;
                try { go.DestroyNow(); }
                catch (Exception e) { Debug.LogException(e); }
            }
            GameObject.s_All.Clear();
            Activation.Reset();
            Coroutines.Reset();
            s_Destroy.Clear();
            Time.Reset();
            Random.InitState(seed);
            Camera.ResetStatics();
            AnimationRuntime.Reset();
            ParticleRuntime.Reset();
            Networking.PendingRequests.Reset();
            SceneManagement.SceneManager.Reset();
            Resetting?.Invoke();
        }

        internal static void QueueDestroy(Object obj, float delay)
        {
            foreach (var p in s_Destroy)
                if (ReferenceEquals(p.Target, obj) && p.At <= Time.s_Time + delay) return;
            s_Destroy.Add(new PendingDestroy { Target = obj, At = Time.s_Time + Math.Max(0f, delay) });
        }

        /// <summary>One frame: Start, fixed steps (FixedUpdate, Physics.Simulate, WaitForFixedUpdate), Update, coroutines,
        /// animations, LateUpdate, WaitForEndOfFrame, then end-of-frame destruction.</summary>
        public static void Frame()
        {
            float unscaled = Math.Min(FrameDeltaTime, Time.maximumDeltaTime);
            float dt = unscaled * Time.timeScale;
            Time.s_FrameCount++;
            Time.s_UnscaledDeltaTime = unscaled;
            Time.s_Unscaled += unscaled;
            Time.s_Realtime += unscaled;
            Time.s_DeltaTime = dt;
            Time.s_Time += dt;

            Networking.PendingRequests.CompleteDue();
            Activation.RunPendingStarts();

            // Fixed steps catch up with the frame's game time.
            float fixedDt = Time.fixedDeltaTime;
            while (Time.timeScale > 0f && Time.s_FixedTime + fixedDt <= Time.s_Time + 1e-6)
            {
                Time.s_FixedTime += fixedDt;
                Time.s_InFixedStep = true;
                try
                {
                    foreach (var mb in Activation.Ordered())
                        if (mb.m_Live && mb.m_Started && !mb.m_Destroyed)
                            Activation.CallCached(mb, ref mb.m_FixedUpdate, Activation.TableOf(mb).FixedUpdate);
                    Guard(FixedStepping);
                    Guard(() => Physics.Simulate(fixedDt));
                    Coroutines.Resume(Coroutines.Wait.FixedUpdate);
                }
                finally { Time.s_InFixedStep = false; }
            }

            Activation.RunPendingStarts();
            foreach (var mb in Activation.Ordered())
                if (mb.m_Live && mb.m_Started && !mb.m_Destroyed)
                    Activation.CallCached(mb, ref mb.m_Update, Activation.TableOf(mb).Update);
            Coroutines.Resume(Coroutines.Wait.NextFrame);
            Guard(Updated);
            AnimationRuntime.Advance(dt);
            ParticleRuntime.Advance(dt);
            foreach (var mb in Activation.Ordered())
                if (mb.m_Live && mb.m_Started && !mb.m_Destroyed)
                    Activation.CallCached(mb, ref mb.m_LateUpdate, Activation.TableOf(mb).LateUpdate);
            Camera.RenderAll();
            Coroutines.Resume(Coroutines.Wait.EndOfFrame);
            RunDestroyQueue();
        }

        /// <summary>Runs an engine step; an exception is logged and the frame goes on, as in the player.</summary>
        static void Guard(Action step)
        {
            if (step == null) return;
            try { step(); }
            catch (Exception e) { Debug.LogException(e); }
        }

        static void RunDestroyQueue()
        {
            if (s_Destroy.Count > 0)
            {
                var due = new List<Object>();
                for (int i = 0; i < s_Destroy.Count; i++)
                    if (s_Destroy[i].At <= Time.s_Time + 1e-9) { due.Add(s_Destroy[i].Target); s_Destroy.RemoveAt(i); i--; }
                foreach (var obj in due)
                {
                    if (!obj) continue;
                    try { obj.DestroyNow(); }
                    catch (Exception e) { Debug.LogException(e); }
                }
            }
            GameObject.Compact();
        }

        /// <summary>Runs n frames.</summary>
        public static void Frames(int n)
        {
            for (int i = 0; i < n; i++) Frame();
        }

        /// <summary>Runs frames until the given span of unscaled time has passed.</summary>
        public static void RunSeconds(float seconds)
        {
            double end = Time.s_Unscaled + seconds - 1e-6;
            while (Time.s_Unscaled < end) Frame();
        }

        /// <summary>Runs frames until the condition holds or maxSeconds of unscaled time pass; true if it held.</summary>
        public static bool RunUntil(Func<bool> condition, float maxSeconds)
        {
            double end = Time.s_Unscaled + maxSeconds - 1e-6;
            while (!condition())
            {
                if (Time.s_Unscaled >= end) return false;
                Frame();
            }
            return true;
        }
    }
}
