// Stand-in for the Unity engine: plain 2D physics (velocity, boxes, trigger enter, circle overlap), layers.
namespace UnityEngine;

public enum ForceMode2D { Force, Impulse }

public class Rigidbody2D : Component
{
    public Vector2 velocity;
    public float drag;
    public void AddForce(Vector2 force, ForceMode2D mode = ForceMode2D.Force) => velocity += force * (mode == ForceMode2D.Impulse ? 1 : Time.deltaTime);
}

public class Collider2D : Behaviour
{
    public Vector2 offset;
    public Bounds bounds { get { Vector2 s = transform.localScale; return new(transform.position + (Vector3)(offset * s), (this as BoxCollider2D)?.size * s ?? default); } }
}

public class BoxCollider2D : Collider2D { public Vector2 size = new(1, 1); }

public static class Physics2D
{
    static HashSet<(Collider2D, Collider2D)> touching = new();
    static Collider2D[] All() => Object.FindObjectsOfType<Collider2D>().Where(c => c.enabled).ToArray();

    // Moves bodies; OnTriggerEnter2D on both objects of each pair starting to overlap.
    internal static void Step()
    {
        foreach (var r in Object.FindObjectsOfType<Rigidbody2D>())
        {
            r.velocity *= 1 / (1 + r.drag * Time.deltaTime);
            r.transform.position += (Vector3)(r.velocity * Time.deltaTime);
        }
        var cs = All();
        var now = new HashSet<(Collider2D, Collider2D)>();
        for (int i = 0; i < cs.Length; i++)
            for (int j = i + 1; j < cs.Length; j++)
            {
                Bounds a = cs[i].bounds, b = cs[j].bounds;
                if (cs[i].gameObject != cs[j].gameObject && a.min.x < b.max.x && b.min.x < a.max.x && a.min.y < b.max.y && b.min.y < a.max.y) now.Add((cs[i], cs[j]));
            }
        var enter = now.Except(touching).ToList();
        touching = now;
        foreach (var (a, b) in enter) { Send(a, b); Send(b, a); }
    }
    static void Send(Collider2D to, Collider2D other) { if (to) foreach (var c in to.gameObject.comps.ToList()) Engine.Call(c, "OnTriggerEnter2D", other); }

    public static Collider2D[] OverlapCircleAll(Vector2 p, float radius, int layerMask = -5) => All().Where(c => (layerMask & 1 << c.gameObject.layer) != 0
        && Vector2.Distance(p, new(Math.Clamp(p.x, c.bounds.min.x, c.bounds.max.x), Math.Clamp(p.y, c.bounds.min.y, c.bounds.max.y))) <= radius).ToArray();
}

public struct LayerMask
{
    static string[] names = { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI", null, null, "Players", "Mobs", "Projectiles" };
    public static int NameToLayer(string layerName) => Array.IndexOf(names, layerName);
    public static int GetMask(params string[] layerNames) => layerNames.Select(NameToLayer).Where(l => l >= 0).Aggregate(0, (m, l) => m | 1 << l);
}
