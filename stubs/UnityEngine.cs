// Stand-in for the Unity engine, which is not rebuilt here: a scene of GameObjects, a frame loop,
// a flat floor at height 0 as the only collider, and the placeholder asset bundle. Only what the plug-in calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;

namespace UnityEngine;

public struct Vector3
{
    public float x, y, z;
    public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    public static Vector3 zero => new Vector3(0, 0, 0);
    public static Vector3 up => new Vector3(0, 1, 0);
    public static Vector3 down => new Vector3(0, -1, 0);
    public float magnitude => MathF.Sqrt(x * x + y * y + z * z);
    public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
    public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
    public static Vector3 operator *(float d, Vector3 a) => a * d;
    public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
    public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Math.Clamp(t, 0f, 1f);
    public static float Angle(Vector3 from, Vector3 to)
    {
        float lengths = from.magnitude * to.magnitude;
        if (lengths < 1e-6f) { return 0; }
        return MathF.Acos(Math.Clamp((from.x * to.x + from.y * to.y + from.z * to.z) / lengths, -1f, 1f)) * 180f / MathF.PI;
    }
    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
}

// Kept as Euler angles in degrees; turns a vector about x, then y (nothing here rolls about z).
public struct Quaternion
{
    public Vector3 eulerAngles { get; private set; }
    public static Quaternion Euler(Vector3 euler) => new Quaternion { eulerAngles = euler };
    public static Vector3 operator *(Quaternion q, Vector3 v)
    {
        float rx = q.eulerAngles.x * MathF.PI / 180, ry = q.eulerAngles.y * MathF.PI / 180;
        v = new Vector3(v.x, v.y * MathF.Cos(rx) - v.z * MathF.Sin(rx), v.y * MathF.Sin(rx) + v.z * MathF.Cos(rx));
        return new Vector3(v.x * MathF.Cos(ry) + v.z * MathF.Sin(ry), v.y, v.z * MathF.Cos(ry) - v.x * MathF.Sin(ry));
    }
}

public static class Mathf
{
    public static float Abs(float f) => Math.Abs(f);
}

public static class Random
{
    static readonly System.Random generator = new System.Random();
    /// <summary>
    /// Unity's float Range can return max itself; NextDouble stays below 1, so here the result
    /// never reaches max when max exceeds min.
    /// </summary>
    public static float Range(float min, float max) => min + (float)generator.NextDouble() * (max - min);
    public static int Range(int min, int max) => generator.Next(min, max);
}

public static class Time
{
    public static float time { get; internal set; }
    public static float deltaTime { get; internal set; }
}

public class Object
{
    public virtual string name { get; set; }

    public static T Instantiate<T>(T original) where T : Object
    {
        // Only a GameObject can be passed here, since a component fails this cast; Unity instead
        // clones the component's whole GameObject and returns the copied component.
        GameObject copy = Copy((GameObject)(Object)original, null);
        copy.name += "(Clone)";
        return (T)(Object)copy;
    }

    // Components are copied with their field values; Awake ran on the originals and is not sent again.
    static GameObject Copy(GameObject original, Transform parent)
    {
        var copy = new GameObject(original.name) { layer = original.layer };
        Transform from = original.transform, to = copy.transform;
        (to.parent, to.localPosition, to.rotation, to.localScale) = (parent, from.localPosition, from.rotation, from.localScale);
        foreach (Component component in original.components.Skip(1))
        {
            var clone = (Component)component.MemberwiseClone();
            clone.gameObject = copy;
            copy.components.Add(clone);
        }
        foreach (Transform child in from.children) { Copy(child.gameObject, to); }
        return copy;
    }

    // Takes a GameObject and its children out of the scene, sending OnDestroy to their components.
    public static void Destroy(Object obj)
    {
        // Removal is immediate, and anything but a GameObject is ignored; Unity defers destruction
        // to the end of the frame and, given a component, removes just that component.
        if (obj is not GameObject gameObject || !GameObject.scene.Remove(gameObject)) { return; }
        foreach (Component component in gameObject.components) { Engine.Send(component, "OnDestroy"); }
        foreach (Transform child in gameObject.transform.children.ToList()) { Destroy(child.gameObject); }
    }

    public static T[] FindObjectsOfType<T>() where T : Object =>
        GameObject.scene.SelectMany(g => g.components).OfType<T>().ToArray();
}

public class GameObject : Object
{
    internal static readonly List<GameObject> scene = new List<GameObject>();
    internal readonly List<Component> components = new List<Component>();
    public readonly Transform transform;
    public int layer;

    public GameObject(string name)
    {
        this.name = name;
        transform = AddComponent<Transform>();
        scene.Add(this);
    }

    public static GameObject Find(string name) => scene.Find(g => g.name == name);

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    public Component AddComponent(Type type)
    {
        var component = (Component)Activator.CreateInstance(type);
        component.gameObject = this;
        components.Add(component);
        Engine.Send(component, "Awake");
        return component;
    }

    public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
}

public class Component : Object
{
    public GameObject gameObject;
    public Transform transform => gameObject.transform;
    public override string name { get => gameObject.name; set => gameObject.name = value; }
    public T GetComponent<T>() => gameObject.GetComponent<T>();
}

// Children keep their place relative to the parent; rotation and scale are each transform's own.
public class Transform : Component
{
    Transform parentTransform;
    internal readonly List<Transform> children = new List<Transform>();
    public Vector3 localPosition;
    public Quaternion rotation;
    public Vector3 localScale = new Vector3(1, 1, 1);

    public Transform parent
    {
        get => parentTransform;
        set { parentTransform?.children.Remove(this); parentTransform = value; value?.children.Add(this); }
    }

    public Vector3 position
    {
        get => parent == null ? localPosition : parent.position + localPosition;
        set => localPosition = parent == null ? value : value - parent.position;
    }

    public Vector3 eulerAngles => rotation.eulerAngles;
    public Vector3 forward => rotation * new Vector3(0, 0, 1);
    /// <summary>
    /// Only direct children match, by exact name; Unity's Transform.Find also follows paths such as
    /// "a/b".
    /// </summary>
    public Transform Find(string name) => children.Find(c => c.name == name);
    /// <summary>
    /// Only the position is subtracted; Unity also undoes the transform's rotation and scale.
    /// </summary>
    public Vector3 InverseTransformPoint(Vector3 point) => point - position;
}

public class MonoBehaviour : Component
{
    internal bool started;

    public void InvokeRepeating(string methodName, float time, float repeatRate) =>
        Engine.invokes.Add((this, methodName, Time.time + time, repeatRate));

    public void CancelInvoke() => Engine.invokes.RemoveAll(i => i.owner == this);

    /// <summary>
    /// Unlike Unity, no Coroutine handle is returned, so a single routine cannot be stopped; only
    /// the owner's death drops it.
    /// </summary>
    public void StartCoroutine(IEnumerator routine) => Engine.Resume(this, routine);
}

public record WaitForSeconds(float seconds);

public record WaitUntil(Func<bool> predicate);

// The frame loop, driven by the host and the tests: Start before a behaviour's first Update, then Update,
// then the repeating invokes that are due, then the coroutines whose wait is over.
public static class Engine
{
    internal static readonly List<(MonoBehaviour owner, string method, float next, float rate)> invokes = new();
    static readonly List<(MonoBehaviour owner, IEnumerator routine, Func<bool> ready)> routines = new();

    public static void Step(float deltaTime)
    {
        Time.deltaTime = deltaTime;
        Time.time += deltaTime;
        List<MonoBehaviour> behaviours = Object.FindObjectsOfType<MonoBehaviour>().ToList();
        foreach (MonoBehaviour behaviour in behaviours.Where(b => !b.started))
        {
            behaviour.started = true;
            Send(behaviour, "Start");
        }
        foreach (MonoBehaviour behaviour in behaviours.Where(Alive)) { Send(behaviour, "Update"); }

        for (int i = 0; i < invokes.Count; i++)
        {
            var (owner, method, next, rate) = invokes[i];
            if (Time.time < next) { continue; }
            invokes[i] = (owner, method, next + rate, rate);
            Send(owner, method);
        }

        routines.RemoveAll(r => !Alive(r.owner));
        foreach (var waiting in routines.Where(r => r.ready()).ToList())
        {
            routines.Remove(waiting);
            Resume(waiting.owner, waiting.routine);
        }
    }

    static bool Alive(MonoBehaviour behaviour) => GameObject.scene.Contains(behaviour.gameObject);

    internal static void Resume(MonoBehaviour owner, IEnumerator routine)
    {
        if (!routine.MoveNext()) { return; }
        float since = Time.time;
        routines.Add((owner, routine, routine.Current switch
        {
            WaitForSeconds w => () => Time.time >= since + w.seconds,
            WaitUntil u => u.predicate,
            _ => () => true
        }));
    }

    // Calls a message such as Start, public or not; what it throws is printed, as Unity logs it.
    internal static void Send(Component component, string message)
    {
        try { component.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(component, null); }
        catch (TargetInvocationException e) { Console.WriteLine(e.InnerException); }
    }
}

public class Camera : Component { }

public enum AudioRolloffMode { Linear }

public class AudioClip : Object
{
    public float length;
}

// A one-shot prints the clip's name; the source counts as playing for the clip's length.
public class AudioSource : Component
{
    float playingUntil;
    public float minDistance, maxDistance, spatialBlend;
    public AudioRolloffMode rolloffMode;
    public bool isPlaying => Time.time < playingUntil;

    public void PlayOneShot(AudioClip clip)
    {
        playingUntil = Math.Max(playingUntil, Time.time + clip.length);
        Console.WriteLine($"[sound] {name} plays {clip.name}");
    }
}

// A straight line from 0 to 1, as time goes from 0 to 1.
public class AnimationCurve
{
    public float Evaluate(float time) => Math.Clamp(time, 0f, 1f);
}

public enum QueryTriggerInteraction { Ignore }

public struct RaycastHit
{
    public Vector3 point;
    public Transform transform;
}

public static class Physics
{
    /// <summary>
    /// The layer mask and trigger option are ignored and hitInfo.transform stays null, whereas a
    /// Unity hit names the transform of the collider it struck.
    /// </summary>
    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
    {
        hitInfo = default;
        if (origin.y < 0 || direction.y >= 0 || origin.y * direction.magnitude / -direction.y > maxDistance) { return false; }
        hitInfo.point = origin + direction * (origin.y / -direction.y);
        return true;
    }

    /// <summary>
    /// The layer mask is ignored here, unlike Unity, so any segment with an end below the floor
    /// counts as blocked.
    /// </summary>
    public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
        start.y < 0 || end.y < 0;
}

public static class LayerMask
{
    static readonly string[] layers = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "Enemies" };
    /// <summary>
    /// Names resolve by their index in this fixed list, so Enemies is 6 and any other name gives
    /// -1; Unity takes layer names from the project's settings.
    /// </summary>
    public static int NameToLayer(string layerName) => Array.IndexOf(layers, layerName);
}

public class RuntimeInitializeOnLoadMethodAttribute : Attribute { }

// The placeholder bundle is text: its first line "PlaceholderAssetBundle", then one asset a line:
// "GameObject <name> <component types>", "Child <name> <x> <y> <z>" (a child of the GameObject above it),
// "AudioClip <name> <seconds>". Its GameObjects are assets, out of the scene. Other bytes give null.
public class AssetBundle : Object
{
    readonly List<Object> assets = new List<Object>();

    public static AssetBundle LoadFromMemory(byte[] binary)
    {
        string[] lines = Encoding.UTF8.GetString(binary).Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (lines.FirstOrDefault() != "PlaceholderAssetBundle") { return null; }
        var bundle = new AssetBundle();
        GameObject last = null;
        foreach (string[] f in lines.Skip(1).Select(l => l.Split(' ', StringSplitOptions.RemoveEmptyEntries)))
        {
            if (f[0] == "AudioClip")
            {
                bundle.assets.Add(new AudioClip { name = f[1], length = Number(f[2]) });
                continue;
            }
            var asset = new GameObject(f[1]);
            GameObject.scene.Remove(asset);
            if (f[0] == "Child")
            {
                asset.transform.parent = last.transform;
                asset.transform.localPosition = new Vector3(Number(f[2]), Number(f[3]), Number(f[4]));
                continue;
            }
            foreach (string type in f.Skip(2)) { asset.AddComponent(typeof(AssetBundle).Assembly.GetType(type, true)); }
            bundle.assets.Add(last = asset);
        }
        return bundle;
    }

    static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

    public T LoadAsset<T>(string name) where T : Object => assets.OfType<T>().FirstOrDefault(a => a.name == name);
}
