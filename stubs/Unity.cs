// Stand-in for the Unity engine's core (math, time, screen, objects and components, camera,
// textures), Input System and Localization, which can't be had here. Plain data: the engine loop
// (Engine.cs) advances the time and the keys.
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes;

namespace UnityEngine
{
    public record struct Vector2(float x, float y)
    {
        public static Vector2 zero => new(0f, 0f);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.x - b.x, a.y - b.y);
    }

    public record struct Vector3(float x, float y, float z)
    {
        public static Vector3 up => new(0f, 1f, 0f);
        public float sqrMagnitude => x * x + y * y + z * z;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float f) => new(a.x * f, a.y * f, a.z * f);
    }

    public record struct Vector3Int(int x, int y, int z);

    public record struct Rect(float x, float y, float width, float height)
    {
        public Vector2 position => new(x, y);
    }

    public record struct Color(float r, float g, float b, float a)
    {
        public Color(float r, float g, float b) : this(r, g, b, 1f) { }
        public static Color operator *(Color x, Color y) => new(x.r * y.r, x.g * y.g, x.b * y.b, x.a * y.a);
    }

    public static class Mathf
    {
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Abs(float f) => Math.Abs(f);
        public static float Sin(float f) => MathF.Sin(f);
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static int RoundToInt(float f) => (int)Math.Round(f, MidpointRounding.ToEven);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static bool Approximately(float a, float b) => Math.Abs(b - a) < Math.Max(1e-6f * Math.Max(Math.Abs(a), Math.Abs(b)), 1.1e-44f);
        public static float Repeat(float t, float length) => Clamp(t - MathF.Floor(t / length) * length, 0f, length);
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Application
    {
        /// <summary>Set by the start: the folder of the player's saves.</summary>
        public static string persistentDataPath { get; set; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "stand-in-saves");
    }

    public static class Screen
    {
        /// <summary>
        /// Unity's Screen.width and height are read-only; here they can be set and start at 1920 by
        /// 1080.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public enum CursorLockMode { None, Locked }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }

    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public class Object : Il2CppSystem.Object
    {
        public Object() { }
        public Object(IntPtr pointer) : base(pointer) { }
        public HideFlags hideFlags { get; set; }
    }

    public class Component : Object
    {
        Transform _transform;

        public Component() { }
        public Component(IntPtr pointer) : base(pointer) { }

        public Transform transform
        {
            // Unity's Component.transform is read-only and shared by all components of one
            // GameObject; here a component gets a Transform of its own on first read unless one
            // was set, and setting it also lists the component on that transform so
            // GetComponentInParent finds it.
            get => _transform ??= this as Transform ?? new Transform(this);
            set
            {
                _transform = value;
                value.components.Add(this);
            }
        }

        /// <summary>This component's object, then each parent up the hierarchy.</summary>
        public T GetComponentInParent<T>() where T : class
        {
            for (var t = transform; t != null; t = t.parent)
                foreach (var c in t.components)
                    if (c is T found) return found;
            return null;
        }
    }

    public class Transform : Component
    {
        internal readonly List<Component> components = new();

        public Transform() => components.Add(this);
        internal Transform(Component owner) : this() => components.Add(owner);

        public Vector3 position { get; set; }
        public Vector3 localScale { get; set; } = new(1f, 1f, 1f);
        public Transform parent { get; set; }
    }

    public class MonoBehaviour : Component
    {
        public MonoBehaviour() { }
        public MonoBehaviour(IntPtr pointer) : base(pointer) { }
    }

    /// <summary>The game's camera follows the player: a plain mapping of world units to pixels, centred on the player.</summary>
    public class Camera : Component
    {
        public const float PixelsPerUnit = 32f;
        static readonly Camera Main = new();

        /// <summary>
        /// Unity answers the first enabled camera tagged MainCamera; here it is one fixed Camera,
        /// given only while a game with a player exists.
        /// </summary>
        public static Camera main => Game.Instance?.player != null ? Main : null;

        public Vector3 WorldToScreenPoint(Vector3 world)
        {
            var eye = Game.Instance?.player?.transform.position ?? default;
            return new Vector3(Screen.width / 2f + (world.x - eye.x) * PixelsPerUnit, Screen.height / 2f + (world.y - eye.y) * PixelsPerUnit, 10f);
        }
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }

    public class Texture2D : Object
    {
        Color[] _pixels;

        public Texture2D(int width, int height, TextureFormat format, bool mipChain) => _pixels = new Color[width * height];

        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }

        public void SetPixels(Color[] colors) => _pixels = (Color[])colors.Clone();
        public Color[] GetPixels() => (Color[])_pixels.Clone();
        /// <summary>
        /// Does nothing, unlike Unity, where Apply uploads the pixels to the GPU.
        /// </summary>
        public void Apply(bool updateMipmaps) { }
    }

    public class Font : Object
    {
        /// <summary>
        /// The font name and size are ignored.
        /// </summary>
        public static Font CreateDynamicFontFromOSFont(string fontname, int size) => new();
    }
}

namespace UnityEngine.InputSystem
{
    public enum Key { None, Enter, Digit1, J, F11 }

    public class KeyControl
    {
        internal KeyControl(bool pressed) => wasPressedThisFrame = pressed;

        public bool wasPressedThisFrame { get; }
    }

    public class Keyboard
    {
        internal readonly HashSet<Key> pressed = new();

        public static Keyboard current { get; set; } = new();

        public KeyControl this[Key key] => new(pressed.Contains(key));
        public KeyControl digit1Key => this[Key.Digit1];
    }
}

namespace UnityEngine.Localization
{
    public record struct LocaleIdentifier(string Code);

    public class Locale
    {
        public LocaleIdentifier Identifier { get; private set; }

        public static Locale CreateLocale(string code) => new() { Identifier = new LocaleIdentifier(code) };
    }
}

namespace UnityEngine.Localization.Settings
{
    public static class LocalizationSettings
    {
        public static Locale SelectedLocale { get; set; }
    }
}
