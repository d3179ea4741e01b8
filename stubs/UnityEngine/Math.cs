// Stand-in for the Unity engine: vectors, quaternions, Mathf, Random, Color, Rect, Bounds, AnimationCurve.
namespace UnityEngine;

public enum Space { World, Self }

public record struct Vector2(float x, float y)
{
    public float x = x, y = y;
    public override string ToString() => $"({x}, {y})";
    public static Vector2 zero => default;
    public float magnitude => ((Vector3)this).magnitude;
    public Vector2 normalized => ((Vector3)this).normalized;
    public void Normalize() => this = normalized;
    public static Vector2 operator +(Vector2 a, Vector2 b) => (Vector3)a + (Vector3)b;
    public static Vector2 operator -(Vector2 a, Vector2 b) => (Vector3)a - (Vector3)b;
    public static Vector2 operator -(Vector2 a) => a * -1;
    public static Vector2 operator *(Vector2 a, Vector2 b) => new(a.x * b.x, a.y * b.y);
    public static Vector2 operator *(Vector2 a, float d) => (Vector3)a * d;
    public static Vector2 operator *(float d, Vector2 a) => a * d;
    public static Vector2 operator /(Vector2 a, float d) => (Vector3)a / d;
    public static implicit operator Vector2(Vector3 v) => new(v.x, v.y);
    public static implicit operator Vector3(Vector2 v) => new(v.x, v.y);
    public static float Distance(Vector2 a, Vector2 b) => (a - b).magnitude;
    public static Vector2 MoveTowards(Vector2 c, Vector2 t, float d) => Vector3.MoveTowards(c, t, d);
    public static Vector2 SmoothDamp(Vector2 c, Vector2 t, ref Vector2 v, float time) => new(Mathf.SmoothDamp(c.x, t.x, ref v.x, time), Mathf.SmoothDamp(c.y, t.y, ref v.y, time));
}

public record struct Vector3(float x, float y, float z = 0)
{
    public float x = x, y = y, z = z;
    public override string ToString() => $"({x}, {y}, {z})";
    public static Vector3 zero => default;
    public static Vector3 one => new(1, 1, 1);
    public static Vector3 up => new(0, 1);
    public static Vector3 down => new(0, -1);
    public float magnitude => MathF.Sqrt(x * x + y * y + z * z);
    public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;
    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => a + b * -1;
    public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
    public static Vector3 operator /(Vector3 a, float d) => a * (1 / d);
    public static Vector3 Cross(Vector3 a, Vector3 b) => new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
    public static Vector3 MoveTowards(Vector3 c, Vector3 t, float d) => (t - c).magnitude <= d ? t : c + (t - c).normalized * d;
    public static Vector3 SmoothDamp(Vector3 c, Vector3 t, ref Vector3 v, float time) =>
        new(Mathf.SmoothDamp(c.x, t.x, ref v.x, time), Mathf.SmoothDamp(c.y, t.y, ref v.y, time), Mathf.SmoothDamp(c.z, t.z, ref v.z, time));
}

public record struct Vector2Int(int x, int y);

public record struct Quaternion(float x, float y, float z, float w)
{
    public static Quaternion identity => new(0, 0, 0, 1);
    // Unity's order: z, then x, then y.
    public static Quaternion Euler(float x, float y, float z) => Axis(y, 1) * Axis(x, 0) * Axis(z, 2);
    static Quaternion Axis(float d, int i) { var s = MathF.Sin(d * Mathf.Deg2Rad / 2); return new(i == 0 ? s : 0, i == 1 ? s : 0, i == 2 ? s : 0, MathF.Cos(d * Mathf.Deg2Rad / 2)); }
    public static Quaternion Inverse(Quaternion q) => new(-q.x, -q.y, -q.z, q.w);
    public static Quaternion operator *(Quaternion a, Quaternion b) => new(a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
        a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z, a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x, a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
    public static Vector3 operator *(Quaternion q, Vector3 v)
    {
        Vector3 u = new(q.x, q.y, q.z), t = Vector3.Cross(u, v) * 2;
        return v + t * q.w + Vector3.Cross(u, t);
    }
}

public static class Mathf
{
    public const float Deg2Rad = MathF.PI / 180, Rad2Deg = 180 / MathF.PI;
    public static int Min(int a, int b) => Math.Min(a, b);
    public static int Max(int a, int b) => Math.Max(a, b);
    public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
    public static float Clamp01(float v) => Math.Clamp(v, 0, 1);
    public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
    public static float MoveTowards(float c, float t, float d) => Math.Abs(t - c) <= d ? t : c + Math.Sign(t - c) * d;
    public static float Round(float f) => MathF.Round(f);
    public static int RoundToInt(float f) => (int)MathF.Round(f);
    public static float Atan2(float y, float x) => MathF.Atan2(y, x);
    // Unity's critically damped spring.
    public static float SmoothDamp(float c, float t, ref float v, float time)
    {
        float dt = Time.deltaTime, o = 2 / Math.Max(0.0001f, time), x = o * dt, e = 1 / (1 + x + 0.48f * x * x + 0.235f * x * x * x);
        float d = c - t, k = (v + o * d) * dt, r = t + (d + k) * e;
        v = (v - o * k) * e;
        if (t - c > 0 == r > t) (r, v) = (t, 0);
        return r;
    }
}

public static class Random
{
    static System.Random r = new();
    /// <summary>
    /// NextSingle never returns 1, so value and the float Range here never reach their maximum,
    /// whereas Unity's Random.value and float Random.Range include both ends.
    /// </summary>
    public static float value => r.NextSingle();
    public static int Range(int min, int max) => max > min ? r.Next(min, max) : min;
    public static float Range(float min, float max) => min + (max - min) * value;
    public static Vector2 insideUnitCircle => Quaternion.Euler(0, 0, value * 360) * new Vector3(MathF.Sqrt(value), 0);
}

public record struct Color(float r, float g, float b, float a = 1)
{
    public static Color white => new(1, 1, 1);
    public static Color red => new(1, 0, 0);
    public static Color Lerp(Color x, Color y, float t) => new(Mathf.Lerp(x.r, y.r, t), Mathf.Lerp(x.g, y.g, t), Mathf.Lerp(x.b, y.b, t), Mathf.Lerp(x.a, y.a, t));
}

public record struct Rect(float x, float y, float width, float height) { public Vector2 size => new(width, height); }

public record struct Bounds(Vector3 center, Vector3 size) { public Vector3 min => center - size / 2; public Vector3 max => center + size / 2; }

public class AnimationCurve
{
    float[] k;
    public static AnimationCurve Linear(float t0, float v0, float t1, float v1) => new() { k = [t0, v0, t1, v1] };
    /// <summary>
    /// The curve holds only the two keys set by Linear, so Evaluate is a clamped straight line;
    /// Unity curves hold any number of keys with tangents.
    /// </summary>
    public float Evaluate(float t) => Mathf.Lerp(k[1], k[3], (t - k[0]) / (k[2] - k[0]));
}
