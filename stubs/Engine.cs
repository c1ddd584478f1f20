// Stand-in for Unity's engine loop, which can't be had here: the start and the tests step it.
// Each frame advances Time, sets the keys pressed this frame, calls Update then OnGUI (once per
// queued input event, then once for Repaint) on every component, as Unity calls them (private
// methods included). What the Repaint pass drew stays in Screen until the next frame.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using UnityEngine;
using UnityEngine.InputSystem;

namespace StandIn
{
    public static class Engine
    {
        static readonly List<object> Components = new();

        /// <summary>What the last Repaint drew: kind (Box, Label, Window), screen rect, text.</summary>
        public static readonly List<(string Kind, Rect Rect, string Text)> Screen = new();

        public static void Add(object component) => Components.Add(component);

        public static void Step(float seconds = 1f / 60f, Key[] keys = null, params Event[] events)
        {
            Time.frameCount++;
            Time.deltaTime = Time.unscaledDeltaTime = seconds;
            Time.time += seconds;
            Time.unscaledTime += seconds;
            Time.realtimeSinceStartup += seconds;
            Keyboard.current?.pressed.Clear();
            foreach (var key in keys ?? Array.Empty<Key>()) Keyboard.current?.pressed.Add(key);

            foreach (var component in Components.ToList()) Call(component, "Update");
            foreach (var e in events) Gui(e);
            Screen.Clear();
            Gui(new Event { type = EventType.Repaint });
        }

        /// <summary>The text drawn on screen by the last Repaint, top to bottom.</summary>
        public static string Text =>
            string.Join("\n", Screen.Where(d => d.Text.Trim().Length > 0).OrderBy(d => d.Rect.y).Select(d => d.Text));

        static void Gui(Event e)
        {
            Event.current = e;
            foreach (var component in Components.ToList())
            {
                GUI.Reset();
                Call(component, "OnGUI");
            }
        }

        static void Call(object component, string method)
        {
            try
            {
                component.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)
                    ?.Invoke(component, null);
            }
            catch (TargetInvocationException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
        }
    }
}
