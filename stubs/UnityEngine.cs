// Stand-in for Unity's engine, not a rebuild: the objects, maths and physics query that the plug-in calls,
// and the engine's own part (Engine.RunFrame), which runs a frame of the scene's components.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

public class Object
{
    public string name;
    internal bool destroyed;

    /// <summary>The object is gone at once for every query; the next frame drops it from the scene.</summary>
    public static void Destroy(Object obj)
    {
        if (obj == null) return;
        obj.destroyed = true;
        if (obj is GameObject go) foreach (var c in go.components) c.destroyed = true;
    }

    /// <summary>No scene is ever unloaded here, so every object already survives a load.</summary>
    public static void DontDestroyOnLoad(Object target) { }

    public static T[] FindObjectsOfType<T>() where T : Component =>
        Engine.scene.Where(go => !go.destroyed && go.activeSelf).SelectMany(go => go.components)
            .OfType<T>().Where(c => !c.destroyed).ToArray();

    public static T FindObjectOfType<T>() where T : Component => FindObjectsOfType<T>().FirstOrDefault();
}

public enum PrimitiveType { Sphere }

public sealed class GameObject : Object
{
    internal readonly List<Component> components = new();

    public GameObject(string name)
    {
        this.name = name;
        transform = AddComponent<Transform>();
        Engine.scene.Add(this);
    }

    public Transform transform { get; }
    public bool activeSelf { get; private set; } = true;

    /// <summary>An inactive object is skipped by frames and queries; activating it runs its components' pending Awake.</summary>
    public void SetActive(bool value)
    {
        activeSelf = value;
        if (value) foreach (var c in components.ToArray()) Engine.Wake(c);
    }

    /// <summary>A sphere with a renderer and a collider of radius half its scale.</summary>
    public static GameObject CreatePrimitive(PrimitiveType type)
    {
        var go = new GameObject(type.ToString());
        go.AddComponent<Renderer>();
        go.AddComponent<Collider>();
        return go;
    }

    /// <summary>Adds a component and, while the object is active, runs its Awake at once as the engine does.</summary>
    public T AddComponent<T>() where T : Component, new()
    {
        var c = new T { gameObject = this };
        components.Add(c);
        if (activeSelf) Engine.Wake(c);
        return c;
    }

    public T GetComponent<T>() where T : class => components.FirstOrDefault(c => c is T && !c.destroyed) as T;
}

public class Component : Object
{
    internal bool awake, started;

    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;

    public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
}

public class Behaviour : Component { }

public class MonoBehaviour : Behaviour { }

public sealed class Transform : Component
{
    public Vector3 position;
    public Vector3 forward = new Vector3(0f, 0f, 1f);
    public Vector3 localScale = Vector3.one;
}

/// <summary>The engine's own part: the scene and the frame loop that sends the components their messages.</summary>
public static class Engine
{
    internal static readonly List<GameObject> scene = new();
    internal static int frame;

    public static IReadOnlyList<GameObject> Scene => scene;

    /// <summary>
    /// Runs one frame of deltaTime seconds: Start once before a component's first Update, then Update and
    /// FixedUpdate of every live component, then drops the destroyed objects.
    /// </summary>
    public static void RunFrame(float deltaTime)
    {
        frame++;
        Time.deltaTime = deltaTime;
        foreach (var go in scene.ToArray())
        {
            if (go.destroyed || !go.activeSelf) continue;
            foreach (var c in go.components.ToArray())
            {
                if (c.destroyed) continue;
                if (!c.started) { c.started = true; Send(c, "Start"); }
                Send(c, "Update");
                Send(c, "FixedUpdate");
            }
        }
        scene.RemoveAll(go => go.destroyed);
        foreach (var go in scene) go.components.RemoveAll(c => c.destroyed);
    }

    internal static void Wake(Component c)
    {
        if (c.awake) return;
        c.awake = true;
        Send(c, "Awake");
    }

    /// <summary>Calls a message method by name, public or not; an exception is logged and the frame goes on.</summary>
    private static void Send(Component c, string message)
    {
        var method = c.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
            null, Type.EmptyTypes, null);
        try { method?.Invoke(c, null); }
        catch (TargetInvocationException ex) { Console.WriteLine($"{c.GetType().Name}.{message} threw: {ex.InnerException}"); }
    }
}

public static class Time
{
    public static float deltaTime { get; internal set; }
}

public struct Vector3
{
    public float x, y, z;

    public Vector3(float x, float y, float z)
    {
        this.x = x;
        this.y = y;
        this.z = z;
    }

    public static Vector3 zero => new Vector3(0f, 0f, 0f);
    public static Vector3 one => new Vector3(1f, 1f, 1f);
    public static Vector3 up => new Vector3(0f, 1f, 0f);
    public float sqrMagnitude => x * x + y * y + z * z;

    public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);

    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
}

public struct Color
{
    public float r, g, b, a;

    public Color(float r, float g, float b, float a = 1f)
    {
        this.r = r;
        this.g = g;
        this.b = b;
        this.a = a;
    }

    public static Color white => new Color(1f, 1f, 1f);
}

public static class Mathf
{
    public static float Abs(float f) => Math.Abs(f);
    /// <summary>Rounds half to even, as the engine does: 12.5 gives 12.</summary>
    public static int RoundToInt(float f) => (int)Math.Round(f);
    public static int FloorToInt(float f) => (int)Math.Floor(f);
    public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
    public static int Max(int a, int b) => Math.Max(a, b);
    public static float Min(float a, float b) => Math.Min(a, b);
    public static float Sin(float f) => (float)Math.Sin(f);
}

public class Camera : Behaviour
{
    /// <summary>The first live camera in the scene.</summary>
    public static Camera main => Object.FindObjectOfType<Camera>();
}

public struct Ray
{
    public Vector3 origin, direction;

    /// <summary>The direction is normalized, so distances along the ray are in units.</summary>
    public Ray(Vector3 origin, Vector3 direction)
    {
        this.origin = origin;
        this.direction = direction * (float)(1.0 / Math.Sqrt(direction.sqrMagnitude));
    }
}

public struct RaycastHit
{
    public Vector3 point;
}

public enum QueryTriggerInteraction { Ignore }

public static class Physics
{
    /// <summary>
    /// Finds the nearest live collider that the ray enters within maxDistance; each collider is a sphere of
    /// radius half its object's largest scale. There are no layers or triggers here.
    /// </summary>
    public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask,
        QueryTriggerInteraction queryTriggerInteraction)
    {
        hitInfo = default;
        float best = maxDistance;
        bool found = false;
        foreach (var collider in Object.FindObjectsOfType<Collider>())
        {
            var t = collider.transform;
            float radius = 0.5f * Math.Max(t.localScale.x, Math.Max(t.localScale.y, t.localScale.z));
            var o = ray.origin - t.position;
            float b = o.x * ray.direction.x + o.y * ray.direction.y + o.z * ray.direction.z;
            float disc = b * b - (o.sqrMagnitude - radius * radius);
            if (disc < 0f) continue;
            // A ray that starts inside a collider does not hit it.
            float dist = -b - (float)Math.Sqrt(disc);
            if (dist < 0f || dist > best) continue;
            best = dist;
            found = true;
            hitInfo.point = ray.origin + ray.direction * dist;
        }
        return found;
    }
}

public class Collider : Component { }

public class Shader
{
    public string name;

    /// <summary>There is no renderer here: every shader name is found.</summary>
    public static Shader Find(string name) => new Shader { name = name };
}

public class Material
{
    public Material(Shader shader) { this.shader = shader; }

    public Shader shader;
    public Color color = Color.white;
}

public class Renderer : Component
{
    public Material material;
}

public enum LightType { Point }

public class Light : Behaviour
{
    public LightType type;
    public Color color;
    public float range, intensity;
}
