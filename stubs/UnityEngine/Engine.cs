// Stand-in for the Unity engine's player loop, Time and immediate-mode GUI, plus Engine: the stand-in-only
// control class through which the host program drives frames. Not the real Unity engine.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Time
    {
        // Summed in double so that many small steps do not drift.
        internal static double Elapsed;

        public static float time => (float)Elapsed;
        public static int frameCount { get; internal set; }
    }

    public static class GUI
    {
        // Records the text for the frame being drawn (Engine.GuiLines after the frame).
        public static void Label(Rect position, string text) => Engine.Draw(text);
    }

    // Not part of Unity's API: the host's frame loop.
    public static class Engine
    {
        private static List<string> drawing = new List<string>();
        private static List<string> lastFrame = new List<string>();

        // Texts GUI.Label drew in the last frame, in order.
        public static IReadOnlyList<string> GuiLines => lastFrame;

        internal static void Draw(string text) => drawing.Add(text ?? "");

        // One frame. Behaviours live when the frame starts take part: Start (once, before the first Update) for
        // every one not yet started, then Update, then OnGUI, each pass over those still enabled and active in
        // the hierarchy. Objects created during the frame join from the next frame on.
        public static void Step(float deltaTime = 0.1f)
        {
            Time.Elapsed += deltaTime;
            Time.frameCount++;
            var frame = new List<MonoBehaviour>();
            foreach (Object o in Object.Live.ToArray())
            {
                if (o is MonoBehaviour b)
                {
                    frame.Add(b);
                }
            }
            foreach (MonoBehaviour b in frame)
            {
                if (Runs(b) && !b.started)
                {
                    b.started = true;
                    Messages.Send(b, "Start");
                }
            }
            foreach (MonoBehaviour b in frame)
            {
                if (Runs(b))
                {
                    if (!b.started)
                    {
                        b.started = true;
                        Messages.Send(b, "Start");
                    }
                    Messages.Send(b, "Update");
                }
            }
            drawing = new List<string>();
            foreach (MonoBehaviour b in frame)
            {
                if (Runs(b) && b.started)
                {
                    Messages.Send(b, "OnGUI");
                }
            }
            lastFrame = drawing;
            drawing = new List<string>();
        }

        private static bool Runs(MonoBehaviour b) => !b.destroyed && b.awoken && b.isActiveAndEnabled;

        // A scene load: every root object not marked DontDestroyOnLoad is destroyed with its children (OnDestroy runs).
        public static void UnloadScene()
        {
            foreach (Object o in Object.Live.ToArray())
            {
                if (o is GameObject go && !go.destroyed && go.transform.parent == null && !go.dontDestroyOnLoad)
                {
                    Object.Destroy(go);
                }
            }
        }

        // Destroys every object (OnDestroy runs; Time keeps going forward), clears the GUI lines, reseeds Random and
        // makes a fresh default material for later primitives.
        public static void Reset()
        {
            foreach (Object o in Object.Live.ToArray())
            {
                if (o is GameObject go && !go.destroyed && go.transform.parent == null)
                {
                    Object.Destroy(go);
                }
            }
            foreach (Object o in Object.Live.ToArray())
            {
                if (o is GameObject go)
                {
                    go.DestroyTree(true);
                }
                else if (o is Component c)
                {
                    c.DestroyComponent(true);
                }
            }
            Object.Live.Clear();
            // Time only moves forward, as in a running game: what was timed before a reset
            // (throttles, deadlines) is in the past, never in a rewound future.
            drawing = new List<string>();
            lastFrame = new List<string>();
            Random.InitState(0);
            Material.ResetDefault();
        }
    }
}
