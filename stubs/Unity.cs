// Stand-in for the Unity engine (UnityEngine), written from what the add-on, the game's stand-in
// and the host call. Nothing is drawn; objects, their hierarchy, particle and texture state, the
// vector and rotation math and the frame loop work for real.
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using StbImageWriteSharp;

namespace UnityEngine;

public enum FindObjectsSortMode { None }
public enum LightType { Directional, Point }
public enum TextureFormat { RGB24, RGBA32 }
public enum RenderMode { ScreenSpaceOverlay }
public enum KeyCode { None, Space, Escape, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z, F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12 }

#pragma warning disable CS0660, CS0661 // Objects compare by identity, and a destroyed one equals null.
public class Object
{
    private static readonly System.Collections.Generic.List<Object> live = [];
    private bool destroyed;
    public string name;

    protected Object() => live.Add(this);

    public static implicit operator bool(Object obj) => obj is not null && !obj.destroyed;
    public static bool operator ==(Object a, Object b) => a ? ReferenceEquals(a, b) : !b;
    public static bool operator !=(Object a, Object b) => !(a == b);

    public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object => [.. live.OfType<T>()];

    /// <summary>
    /// The object is destroyed at once in this stub, while Unity destroys it only after the current
    /// update loop.
    /// </summary>
    public static void Destroy(Object obj) => DestroyImmediate(obj);

    public static void DestroyImmediate(Object obj)
    {
        if (!obj)
            return;
        obj.destroyed = true;
        live.Remove(obj);
        if (obj is GameObject gameObject)
        {
            gameObject.transform.SetParent(null, false);
            foreach (var child in gameObject.transform.children.ToList())
                DestroyImmediate(child.gameObject);
            foreach (var component in gameObject.components.ToList())
                DestroyImmediate(component);
        }
        else if (obj is Component component)
            component.gameObject.components.Remove(component);
    }
}

public sealed class GameObject : Object
{
    internal readonly System.Collections.Generic.List<Component> components = [];
    private bool activeSelf = true;
    public readonly Transform transform;

    public GameObject(string name, params Type[] types)
    {
        this.name = name;
        transform = (Transform)AddComponent(types.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform));
        foreach (var type in types.Where(type => type != typeof(RectTransform)))
            AddComponent(type);
    }

    public bool activeInHierarchy => activeSelf && (!transform.parent || transform.parent.gameObject.activeInHierarchy);

    public void SetActive(bool value) => activeSelf = value;

    public static GameObject Find(string name) => FindObjectsByType<GameObject>(FindObjectsSortMode.None).FirstOrDefault(found => found.name == name && found.activeInHierarchy);

    public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    public Component AddComponent(Type type)
    {
        var component = (Component)Activator.CreateInstance(type);
        component.name = name;
        component.gameObject = this;
        components.Add(component);
        type.GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)?.Invoke(component, null);
        return component;
    }

    public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
        [.. Tree(transform).Where(node => includeInactive || node.gameObject.activeInHierarchy).SelectMany(node => node.gameObject.components.OfType<T>())];

    private static System.Collections.Generic.IEnumerable<Transform> Tree(Transform node) => node.children.SelectMany(Tree).Prepend(node);
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;

    public T GetComponent<T>() => gameObject.GetComponent<T>();
}

public class Behaviour : Component
{
    public bool enabled = true;
}

public class MonoBehaviour : Behaviour
{
    internal static readonly System.Collections.Generic.List<IEnumerator> routines = [];

    // Every yield waits for the end of the frame, the only wait the add-on uses.
    public void StartCoroutine(IEnumerator routine)
    {
        if (routine.MoveNext())
            routines.Add(routine);
    }
}

// The engine's frame, run by the host: updates, late updates, then the coroutines waiting for the
// end of the frame.
public static class Frame
{
    public static void Run(float deltaTime)
    {
        Time.unscaledDeltaTime = deltaTime;
        Call("Update");
        Call("LateUpdate");
        foreach (var routine in MonoBehaviour.routines.ToList())
            if (!routine.MoveNext())
                MonoBehaviour.routines.Remove(routine);
    }

    private static void Call(string method)
    {
        foreach (var behaviour in Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None))
            if (behaviour && behaviour.enabled && behaviour.gameObject.activeInHierarchy)
                behaviour.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic)?.Invoke(behaviour, null);
    }
}

public class Transform : Component, IEnumerable
{
    internal readonly System.Collections.Generic.List<Transform> children = [];
    public Vector3 position;
    public Quaternion rotation = Quaternion.identity;
    public Transform parent { get; private set; }

    /// <summary>
    /// worldPositionStays is ignored and position is left as set, while in Unity false keeps the
    /// local position, so the world position follows the new parent.
    /// </summary>
    public void SetParent(Transform parent, bool worldPositionStays)
    {
        this.parent?.children.Remove(this);
        this.parent = parent;
        parent?.children.Add(this);
    }

    public IEnumerator GetEnumerator() => children.GetEnumerator();
}

public sealed class RectTransform : Transform
{
    public Vector2 anchorMin, anchorMax, pivot, sizeDelta, anchoredPosition, offsetMin, offsetMax;
    /// <summary>
    /// Width here is just sizeDelta.x. Unity's rect also counts the stretch between the anchors.
    /// </summary>
    public Rect rect => new() { width = sizeDelta.x };
}

public struct Rect
{
    public float width;
}

public sealed class Canvas : Behaviour
{
    public RenderMode renderMode;

    // A screen-space canvas spans the screen.
    private void Awake() => ((RectTransform)transform).sizeDelta = new(Screen.width, Screen.height);
}

public sealed class Camera : Behaviour
{
    public float fieldOfView = 60;
}

public sealed class Light : Behaviour
{
    public LightType type;
    public float intensity = 1, range = 10;
    public Color color = Color.white;
}

public sealed class ParticleSystem : Component
{
    public bool isPlaying { get; private set; }
    public bool isPaused { get; private set; }
    public float time;

    public void Play(bool withChildren) => (isPlaying, isPaused) = (true, false);

    public void Pause(bool withChildren) => (isPlaying, isPaused) = (false, true);

    /// <summary>
    /// restart is ignored here and time always accumulates, while Unity restarts the system from
    /// zero when it is true.
    /// </summary>
    public void Simulate(float t, bool withChildren, bool restart, bool fixedTimeStep)
    {
        Pause(withChildren);
        time += t;
    }

    // No particles are drawn here, so there are none to clear.
    public void Clear(bool withChildren)
    {
    }
}

public sealed class Sprite : Object;

public class Material : Object;

#pragma warning disable CS9113 // No mipmaps are made here.
public sealed class Texture2D(int width, int height, TextureFormat format, bool mipChain) : Object
{
    private Color32[] pixels = new Color32[width * height];
    public int width { get; } = width;
    public int height { get; } = height;

    public Color32[] GetPixels32() => (Color32[])pixels.Clone();

    public void SetPixels32(Color32[] colors) => pixels = (Color32[])colors.Clone();

    public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
    {
    }

    public byte[] EncodeToPNG()
    {
        var channels = format == TextureFormat.RGB24 ? 3 : 4;
        var data = new byte[pixels.Length * channels];
        for (var i = 0; i < pixels.Length; i++)
        {
            // The texture's rows run from the bottom up, a PNG's from the top down.
            var pixel = pixels[(height - 1 - i / width) * width + i % width];
            var at = i * channels;
            (data[at], data[at + 1], data[at + 2]) = (pixel.r, pixel.g, pixel.b);
            if (channels == 4)
                data[at + 3] = pixel.a;
        }
        using var stream = new System.IO.MemoryStream();
        new ImageWriter().WritePng(data, width, height, (ColorComponents)channels, stream);
        return stream.ToArray();
    }
}

public static class ScreenCapture
{
    // The renderer is not rebuilt: a frame is a plain image of the screen's size.
    public static Texture2D CaptureScreenshotAsTexture() => new(Screen.width, Screen.height, TextureFormat.RGBA32, false);
}

public static class Screen
{
    /// <summary>
    /// The screen size is fixed here, while Unity reports the actual window size.
    /// </summary>
    public static int width = 1280, height = 720;
}

public static class Shader
{
    private static readonly System.Collections.Generic.Dictionary<string, float> globals = [];

    public static float GetGlobalFloat(string name) => globals.TryGetValue(name, out var value) ? value : 0;

    public static void SetGlobalFloat(string name, float value) => globals[name] = value;
}

public static class Application
{
    public static bool isPlaying => true;
}

public static class Time
{
    public static float unscaledDeltaTime;
}

public static class Input
{
    // Set by the host each frame.
    public static Vector2 mouseDelta, mouseScrollDelta;

    /// <summary>
    /// An unknown axis name gives 0 here, while Unity throws for an axis that is not set up.
    /// </summary>
    public static float GetAxis(string axisName) => axisName switch
    {
        "Mouse X" => mouseDelta.x,
        "Mouse Y" => mouseDelta.y,
        _ => 0
    };
}

public static class Mathf
{
    public static float Min(float a, float b) => Math.Min(a, b);

    public static float Max(float a, float b) => Math.Max(a, b);

    public static float Abs(float value) => Math.Abs(value);

    public static float Sqrt(float value) => MathF.Sqrt(value);

    public static float Clamp(float value, float min, float max) => Math.Clamp(value, min, max);

    public static float Clamp01(float value) => Clamp(value, 0, 1);

    public static int FloorToInt(float value) => (int)MathF.Floor(value);

    public static float Repeat(float t, float length) => t - MathF.Floor(t / length) * length;
}

public struct Vector2(float x, float y)
{
    public float x = x, y = y;
    public static Vector2 zero => default;
    public static Vector2 one => new(1, 1);
}

public struct Vector3(float x, float y, float z)
{
    public float x = x, y = y, z = z;
    public readonly float sqrMagnitude => x * x + y * y + z * z;
    public readonly float magnitude => MathF.Sqrt(sqrMagnitude);

    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);

    public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);

    public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
}

// Euler angles in degrees, applied about z, then x, then y; +z is forward, +y up.
public struct Quaternion(float x, float y, float z, float w)
{
    public float x = x, y = y, z = z, w = w;
    public static Quaternion identity => new(0, 0, 0, 1);

    public readonly Vector3 eulerAngles
    {
        get
        {
            var forward = this * new Vector3(0, 0, 1);
            var right = this * new Vector3(1, 0, 0);
            var up = this * new Vector3(0, 1, 0);
            return new(Degrees(MathF.Asin(Math.Clamp(-forward.y, -1, 1))), Degrees(MathF.Atan2(forward.x, forward.z)), Degrees(MathF.Atan2(right.y, up.y)));
        }
    }

    private static float Degrees(float radians) => Mathf.Repeat(radians * 180 / MathF.PI, 360);

    public static Quaternion Euler(float x, float y, float z)
    {
        var (sx, cx) = MathF.SinCos(x * MathF.PI / 360);
        var (sy, cy) = MathF.SinCos(y * MathF.PI / 360);
        var (sz, cz) = MathF.SinCos(z * MathF.PI / 360);
        return new(cz * cy * sx + cx * sy * sz, cz * cx * sy - cy * sx * sz, cx * cy * sz - cz * sx * sy, cx * cy * cz + sx * sy * sz);
    }

    public static Quaternion Inverse(Quaternion q) => new(-q.x, -q.y, -q.z, q.w);

    public static Vector3 operator *(Quaternion q, Vector3 v)
    {
        var tx = 2 * (q.y * v.z - q.z * v.y);
        var ty = 2 * (q.z * v.x - q.x * v.z);
        var tz = 2 * (q.x * v.y - q.y * v.x);
        return new(v.x + q.w * tx + q.y * tz - q.z * ty, v.y + q.w * ty + q.z * tx - q.x * tz, v.z + q.w * tz + q.x * ty - q.y * tx);
    }
}

public struct Color(float r, float g, float b, float a = 1)
{
    public float r = r, g = g, b = b, a = a;
    public static Color white => new(1, 1, 1);
}

public struct Color32(byte r, byte g, byte b, byte a)
{
    public byte r = r, g = g, b = b, a = a;
}

public sealed class WaitForEndOfFrame;
