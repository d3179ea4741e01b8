// Stand-in for the Unity engine: Resources, textures, sprites, renderers, camera, animator.
using System.IO;

namespace UnityEngine;

public static class Resources
{
    // Assets/Resources, upward from the current directory, then from the program's folder.
    public static string root;
    static string Find(string d) => d == null ? null : Directory.Exists(d + "/Assets/Resources") ? d + "/Assets/Resources" : Find(Path.GetDirectoryName(d));

    public static T Load<T>(string path) where T : Object
    {
        var f = Path.Combine(root ??= Find(Environment.CurrentDirectory) ?? Find(AppContext.BaseDirectory) ?? "", path);
        // Only a TextAsset from a .txt file and a Texture2D from a .png file load in this stub;
        // any other type, or a missing file, gives null, while Unity's Resources.Load loads any
        // asset type it imports.
        Object r = typeof(T) == typeof(TextAsset) && File.Exists(f + ".txt") ? new TextAsset { text = File.ReadAllText(f + ".txt") }
            : typeof(T) == typeof(Texture2D) && File.Exists(f + ".png") ? Png(f + ".png") : null;
        return (T)r;
    }

    // Blank: the size comes from the PNG header; 16x16 sprites row by row from the top-left.
    public static T[] LoadAll<T>(string path) where T : Object
    {
        var t = Load<Texture2D>(path);
        var l = new List<T>();
        for (int y = t?.height - 16 ?? -1; y >= 0 && typeof(T) == typeof(Sprite); y -= 16)
            for (int x = 0; x + 16 <= t.width; x += 16)
                l.Add(Sprite.Create(t, new(x, y, 16, 16), new(.5f, .5f), 16) as T);
        return l.ToArray();
    }

    static Texture2D Png(string f)
    {
        var b = File.ReadAllBytes(f);
        // Only the width and height are read from the PNG header, so the texture's pixels stay
        // default, whereas Unity decodes the image data.
        return new(b[16] << 24 | b[17] << 16 | b[18] << 8 | b[19], b[20] << 24 | b[21] << 16 | b[22] << 8 | b[23]);
    }
}

public class TextAsset : Object { public string text; }
public class Material : Object { public Texture2D mainTexture; }
public class Font : Object { public Material material; }
public enum TextureFormat { RGBA32 = 4 }
public enum FilterMode { Point, Bilinear }

public class Texture2D(int width, int height) : Object
{
    public int width = width, height = height;
    public FilterMode filterMode;
    public Color[] pixels = new Color[width * height];
    public Texture2D(int width, int height, TextureFormat textureFormat, int mipCount, bool linear) : this(width, height) { }
    public Color[] GetPixels(int x, int y, int w, int h)
    {
        var c = new Color[w * h];
        for (int j = 0; j < h; j++) Array.Copy(pixels, (y + j) * width + x, c, j * w, w);
        return c;
    }
    public void SetPixels(int x, int y, int w, int h, Color[] c) { for (int j = 0; j < h; j++) Array.Copy(c, j * w, pixels, (y + j) * width + x, w); }
    public void Apply() { }
}

public class Sprite : Object
{
    public Texture2D texture;
    public Rect rect;
    public float pixelsPerUnit;
    public Bounds bounds;
    // pivot is normalized (0..1); bounds are in units around the pivot.
    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100) => new()
        { texture = texture, rect = rect, pixelsPerUnit = pixelsPerUnit, bounds = new((new Vector2(.5f, .5f) - pivot) * rect.size / pixelsPerUnit, rect.size / pixelsPerUnit) };
}

public class SpriteRenderer : Component
{
    public Sprite sprite;
    public Color color = Color.white;
    public Material sharedMaterial;
    public int sortingOrder;
}

public class Camera : Behaviour { public Vector3 ScreenToViewportPoint(Vector3 p) => new(p.x / Screen.width, p.y / Screen.height, p.z); }
public class Canvas : Behaviour { public Camera worldCamera; }
public class CanvasGroup : Behaviour { public float alpha = 1; }
public class RuntimeAnimatorController : Object { }

public class Animator : Behaviour
{
    public RuntimeAnimatorController runtimeAnimatorController;
    Dictionary<string, bool> p = new();
    public void SetBool(string name, bool value) => p[name] = value;
    public void SetTrigger(string name) => p[name] = true;
}
