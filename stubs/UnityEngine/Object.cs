// Stand-in for the Unity engine: objects, components, lifecycle, coroutines, the frame loop run by the caller.
global using System;
global using System.Collections.Generic;
global using System.Linq;
using System.Collections;
using System.Reflection;
#pragma warning disable CS0660, CS0661

namespace UnityEngine;

public class Object
{
    internal bool dead;
    public virtual string name { get; set; }
    public static implicit operator bool(Object o) => o is not null && !o.dead;
    public static bool operator ==(Object a, Object b) => a ? ReferenceEquals(a, b) : !b;
    public static bool operator !=(Object a, Object b) => !(a == b);

    public static T Instantiate<T>(T original, Transform parent = null) where T : Object => Clone(original, parent, null, default);
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent = null) where T : Object => Clone(original, parent, position, rotation);
    public static void Destroy(Object obj, float t = 0) { if (obj) Engine.doomed.Add((obj, Time.time + t)); }
    public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
    public static T[] FindObjectsOfType<T>() where T : Object =>
        GameObject.all.Where(g => g.on).SelectMany(g => g.comps).OfType<T>().ToArray();

    // Copies the tree, then serialized fields, re-pointed into the copy.
    static T Clone<T>(T o, Transform parent, Vector3? pos, Quaternion rot) where T : Object
    {
        var m = new Dictionary<object, object>();
        var g = Copy(o as GameObject ?? (o as Component).gameObject, m);
        foreach (var (a, b) in m) if (a is Component) Fields(a, b, m);
        g.name += "(Clone)";
        g.transform.SetParent(parent, false);
        if (pos is Vector3 p) (g.transform.position, g.transform.rotation) = (p, rot);
        if (g.on) Engine.Walk(g, Engine.Wake);
        return (T)m[o];
    }

    static GameObject Copy(GameObject s, Dictionary<object, object> m)
    {
        var g = new GameObject(s.name, s.transform.GetType()) { tag = s.tag, layer = s.layer, activeSelf = s.activeSelf };
        (m[s], m[s.transform]) = (g, g.transform);
        foreach (var c in s.comps.Skip(1)) g.comps.Add((Component)(m[c] = Activator.CreateInstance(c.GetType(), true)));
        g.comps.ForEach(c => c.gameObject = g);
        foreach (var k in s.transform.kids) Copy(k.gameObject, m).transform.SetParent(g.transform, false);
        return g;
    }

    // Public or [SerializeField], and engine components' state; no events or dictionaries.
    static void Fields(object s, object d, Dictionary<object, object> m)
    {
        for (var t = s.GetType(); t != typeof(Component); t = t.BaseType)
            foreach (var f in t.GetFields(Engine.all))
            {
                var ft = f.FieldType;
                // UnityEvent fields are skipped here, so a clone keeps the events its own field
                // initializers made; Unity serializes UnityEvent fields and copies their
                // persistent listeners on Instantiate.
                if (!f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute)) && (f.IsPublic || f.IsDefined(typeof(SerializeField)) || t.Assembly == typeof(Object).Assembly)
                    && !typeof(Events.UnityEventBase).IsAssignableFrom(ft)
                    && (ft.IsValueType || !ft.IsGenericType || ft.GetGenericTypeDefinition() == typeof(List<>)))
                    f.SetValue(d, Map(f.GetValue(s), m));
            }
    }

    static object Map(object v, Dictionary<object, object> m)
    {
        if (v is Object) return m.GetValueOrDefault(v, v);
        if (v is not IList || v is not Array && !v.GetType().IsGenericType) return v;
        var r = v is Array a ? (IList)a.Clone() : (IList)Activator.CreateInstance(v.GetType(), v);
        for (int i = 0; i < r.Count; i++) r[i] = Map(r[i], m);
        return r;
    }
}

public sealed class GameObject : Object
{
    internal static List<GameObject> all = new();
    static bool making;
    internal List<Component> comps = new();
    internal bool prefab = making;
    public Transform transform { get; }
    public bool activeSelf { get; internal set; } = true;
    public string tag = "Untagged";
    public int layer;

    public GameObject(string name = "New Game Object", params Type[] components)
    {
        this.name = name;
        comps.Add(transform = (Transform)Activator.CreateInstance(components.FirstOrDefault(typeof(Transform).IsAssignableFrom) ?? typeof(Transform)));
        transform.gameObject = this;
        all.Add(this);
        foreach (var t in components) AddComponent(t);
    }

    // Kept out of the scene (no lifecycle, not found), as are objects put under it.
    public static GameObject CreatePrefab(string name, params Type[] components)
    {
        making = true;
        try { return new(name, components); } finally { making = false; }
    }

    internal bool live => !dead && !prefab && (transform.p is null || transform.p.gameObject.live);
    public bool activeInHierarchy => activeSelf && (transform.p is null || transform.p.gameObject.activeInHierarchy);
    internal bool on => live && activeInHierarchy;

    public void SetActive(bool value)
    {
        bool was = on;
        activeSelf = value;
        if (was != on) Engine.Walk(this, value ? Engine.Wake : Engine.Sleep);
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
    public Component AddComponent(Type t)
    {
        if (typeof(Transform).IsAssignableFrom(t)) return transform;
        var c = (Component)Activator.CreateInstance(t, true);
        comps.Add(c);
        c.gameObject = this;
        if (on) Engine.Wake(c);
        return c;
    }

    public T GetComponent<T>() => comps.OfType<T>().FirstOrDefault();
    public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => !includeInactive && !activeInHierarchy ? new T[0]
        : comps.OfType<T>().Concat(transform.kids.SelectMany(k => k.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();
    public static GameObject FindGameObjectWithTag(string tag) => all.FirstOrDefault(g => g.tag == tag && g.on);
}

public class Component : Object
{
    internal bool awoken, started;
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;
    public override string name { get => gameObject.name; set => gameObject.name = value; }
    public T GetComponent<T>() => gameObject.GetComponent<T>();
    public bool TryGetComponent<T>(out T c) => (c = GetComponent<T>()) != null;
    public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
    public T GetComponentInParent<T>() => GetComponent<T>() is T c ? c : transform.p is null ? default : transform.p.GetComponentInParent<T>();
}

public class Behaviour : Component { public bool enabled = true; }

public class MonoBehaviour : Behaviour
{
    public Coroutine StartCoroutine(IEnumerator routine) => Engine.Start(this, routine);
    public void StopCoroutine(Coroutine routine) { if (routine != null) routine.done = true; }
    public static void print(object message) => Debug.Log(message);
}

public class Transform : Component, IEnumerable
{
    [NonSerialized] internal Transform p;
    [NonSerialized] internal List<Transform> kids = new();
    public Vector3 localPosition, localScale = Vector3.one;
    public Quaternion localRotation = Quaternion.identity;
    public Transform parent { get => p; set => SetParent(value); }
    public void SetParent(Transform parent, bool worldPositionStays = true)
    {
        var (wp, wr) = (position, rotation);
        p?.kids.Remove(this);
        (p = parent)?.kids.Add(this);
        if (worldPositionStays) (position, rotation) = (wp, wr);
    }
    /// <summary>
    /// Position here is only the parent's position plus localPosition, ignoring the parent's
    /// rotation and localScale; in Unity a parent's rotation and scale also move a child's world
    /// position.
    /// </summary>
    public Vector3 position { get => (p?.position ?? default) + localPosition; set => localPosition = value - (p?.position ?? default); }
    public Quaternion rotation { get => (p?.rotation ?? Quaternion.identity) * localRotation; set => localRotation = Quaternion.Inverse(p?.rotation ?? Quaternion.identity) * value; }
    public Transform GetChild(int index) => kids[index];
    public Transform Find(string n) => kids.FirstOrDefault(k => k.name == n);
    public void SetAsLastSibling() { p?.kids.Remove(this); p?.kids.Add(this); }
    public void Rotate(Vector3 eulers, Space relativeTo = Space.Self)
    {
        var q = Quaternion.Euler(eulers.x, eulers.y, eulers.z);
        if (relativeTo == Space.Self) localRotation *= q; else rotation = q * rotation;
    }
    public void Translate(Vector3 v, Space relativeTo = Space.Self) => position += relativeTo == Space.Self ? rotation * v : v;
    public IEnumerator GetEnumerator() => kids.ToList().GetEnumerator();
}

public class RectTransform : Transform
{
    public Vector2 sizeDelta = new(100, 100);
    public Vector2 anchoredPosition { get => localPosition; set => localPosition = new(value.x, value.y, localPosition.z); }
}

public class YieldInstruction { }
public sealed class Coroutine : YieldInstruction
{
    internal Stack<IEnumerator> st = new();
    internal MonoBehaviour owner;
    internal object wait;
    internal float until;
    internal bool done;
}
public sealed class WaitForSeconds(float seconds) : YieldInstruction { internal float s = seconds; }
public sealed class WaitForEndOfFrame : YieldInstruction { }

[AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
public sealed class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)] public sealed class RequireComponent : Attribute { public RequireComponent(Type type) { } }

public static class Debug { public static void Log(object message) => Console.WriteLine(message ?? "Null"); }

public static class Time { public static float time, deltaTime = 1 / 60f; public static int frameCount; }

public static class Application
{
    public static bool isQuitting;
    public static void RunFrame() => Engine.Frame();
    /// <summary>
    /// Quit only sets the flag in this stub; in a Unity player build it ends the application.
    /// </summary>
    public static void Quit() => isQuitting = true;
}

static class Engine
{
    internal const BindingFlags all = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
    static DateTime start = DateTime.UtcNow;
    static List<Coroutine> cos = new();
    internal static List<(Object o, float t)> doomed = new();
    static Dictionary<(Type, string), MethodInfo> found = new();

    // By name, private or public, the most derived only; exceptions are logged.
    internal static void Call(Component c, string n, params object[] a)
    {
        if (!found.TryGetValue((c.GetType(), n), out var m))
            for (var t = c.GetType(); m == null && t != typeof(Component); t = t.BaseType)
                found[(c.GetType(), n)] = m = t.GetMethods(all)
                    .FirstOrDefault(x => x.Name == n && x.GetParameters().Length == a.Length);
        try { m?.Invoke(c, a); }
        catch (TargetInvocationException e) { Debug.Log(e.InnerException); }
    }

    internal static void Walk(GameObject g, Action<Component> f)
    {
        g.comps.ToList().ForEach(f);
        foreach (var k in g.transform.kids.ToList()) if (k.gameObject.activeSelf) Walk(k.gameObject, f);
    }
    internal static void Wake(Component c)
    {
        if (!c.awoken) { c.awoken = true; Call(c, "Awake"); }
        if (c is Behaviour { enabled: true }) Call(c, "OnEnable");
    }
    internal static void Sleep(Component c) { if (c.awoken && c is Behaviour { enabled: true }) Call(c, "OnDisable"); }
    static bool Ok(Component c) => c.awoken && !c.dead && c.gameObject.on && c is not Behaviour { enabled: false };
    static List<Component> All() => GameObject.all.ToList().SelectMany(g => g.comps.ToList()).Where(Ok).ToList();
    static void Each(List<Component> cs, string n) { foreach (var c in cs) if (c.started && Ok(c)) Call(c, n); }

    internal static void Frame()
    {
        // deltaTime is the full wall-clock time since the previous frame, with no cap; Unity
        // limits it to Time.maximumDeltaTime.
        Time.time += Time.deltaTime = (float)(DateTime.UtcNow - start).TotalSeconds - Time.time;
        Time.frameCount++;
        var cs = All();
        foreach (var c in cs) if (!c.started && Ok(c)) { c.started = true; Call(c, "Start"); }
        // Physics steps once per frame here, and FixedUpdate is never called; Unity steps physics
        // at a fixed interval, calling FixedUpdate zero or more times per frame.
        Physics2D.Step();
        Each(cs, "Update");
        Resume(false);
        Each(cs, "LateUpdate");
        Resume(true);
        foreach (var d in doomed.Where(d => d.t <= Time.time).ToList()) { doomed.Remove(d); Kill(d.o); }
        Input.Clear();
    }

    internal static Coroutine Start(MonoBehaviour o, IEnumerator r)
    {
        var c = new Coroutine { owner = o };
        c.st.Push(r);
        cos.Add(c);
        Step(c);
        return c;
    }

    // null waits a frame (wait holds its number), WaitForSeconds game time, a Coroutine its end.
    static void Resume(bool eof)
    {
        foreach (var c in cos.ToList())
            if (!c.done && c.wait is WaitForEndOfFrame == eof && (c.wait is not int f || f < Time.frameCount) && Time.time >= c.until && (c.wait as Coroutine)?.done != false) Step(c);
        cos.RemoveAll(c => c.done);
    }

    // Ends with its object (destroyed or inactive).
    static void Step(Coroutine c)
    {
        while (!c.done)
        {
            if (!c.owner || !c.owner.gameObject.on) { c.done = true; return; }
            var e = c.st.Peek();
            try { if (!e.MoveNext()) { c.st.Pop(); c.done = c.st.Count == 0; continue; } }
            catch (Exception x) { Debug.Log(x); c.done = true; return; }
            if (e.Current is IEnumerator n) { c.st.Push(n); continue; }
            c.wait = e.Current ?? Time.frameCount;
            c.until = Time.time + ((e.Current as WaitForSeconds)?.s ?? 0);
            return;
        }
    }

    internal static void Kill(Object o)
    {
        // A destroyed component is only removed and marked dead here, with no OnDisable or
        // OnDestroy call, whereas Unity calls both on a component destroyed on its own.
        if (o is Component c) c.gameObject.comps.Remove(c);
        if (o is GameObject g && g)
        {
            if (g.on) Walk(g, Sleep);
            g.transform.SetParent(null, false);
            var cs = g.GetComponentsInChildren<Component>(true);
            foreach (var k in cs) if (k.awoken) Call(k, "OnDestroy");
            foreach (var k in cs) { k.dead = k.gameObject.dead = true; GameObject.all.Remove(k.gameObject); }
        }
        o.dead = true;
    }
}
