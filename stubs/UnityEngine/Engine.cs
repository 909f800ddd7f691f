// Stand-in for the Unity engine's frame loop, which can't be had here: the player and the tests
// start a game and run its frames through this.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Engine
    {
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<Camera> cameras = new List<Camera>();
        internal static readonly List<IEnumerator> endOfFrame = new List<IEnumerator>();
        internal static bool quitting;

        /// <summary>Starts a game on a fresh engine: 1024 x 768 windowed, a keyboard and no other
        /// device, preferences read anew; then each [RuntimeInitializeOnLoadMethod] method of the
        /// game's assembly runs once.</summary>
        public static void Start(Assembly game)
        {
            behaviours.Clear();
            cameras.Clear();
            endOfFrame.Clear();
            quitting = false;
            Time.time = Time.unscaledDeltaTime = Time.realtimeSinceStartup = 0f;
            Screen.SetResolution(1024, 768, FullScreenMode.Windowed);
            PlayerPrefs.Reload();
            InputSystem.InputSystem.Reset();
            const BindingFlags any = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
            foreach (MethodInfo m in game.GetTypes().SelectMany(t => t.GetMethods(any)))
                if (m.IsDefined(typeof(RuntimeInitializeOnLoadMethodAttribute))) m.Invoke(null, null);
        }

        /// <summary>One frame of deltaTime seconds: input, Update, OnGUI, then the coroutines
        /// waiting for the frame's end. False once the game has quit, after OnDestroy.</summary>
        public static bool Frame(float deltaTime)
        {
            Time.unscaledDeltaTime = deltaTime;
            Time.time += deltaTime;
            Time.realtimeSinceStartup += deltaTime;
            InputSystem.InputSystem.Update();
            Send("Update");
            GUI.labels.Clear();
            GUI.places.Clear();
            Event.current = new Event { type = EventType.Repaint };
            Send("OnGUI");
            Event.current = null;
            IEnumerator[] waiting = endOfFrame.ToArray();
            endOfFrame.Clear();
            foreach (IEnumerator routine in waiting)
                if (routine.MoveNext()) endOfFrame.Add(routine);
            if (!quitting) return true;
            Send("OnDestroy");
            behaviours.Clear();
            return false;
        }

        static void Send(string message)
        {
            foreach (MonoBehaviour b in behaviours.ToArray())
                if (b.gameObject.activeSelf) Call(b, message);
        }

        static void Call(MonoBehaviour b, string message)
            => b.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(b, BindingFlags.DoNotWrapExceptions, null, null, null);

        internal static void Add(Component c)
        {
            if (c is Camera cam) cameras.Add(cam);
            if (c is MonoBehaviour b)
            {
                behaviours.Add(b);
                Call(b, "Awake");
            }
        }

        internal static void Remove(GameObject go)
        {
            foreach (Component c in go.components)
            {
                if (c is Camera cam) cameras.Remove(cam);
                if (c is MonoBehaviour b) behaviours.Remove(b);
            }
        }
    }
}
