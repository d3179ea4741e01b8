// Stand-in for the Unity engine: input fed by the caller for the coming frame, cursor, screen size, immediate GUI.
namespace UnityEngine;

public enum KeyCode { None, Return = 13, Escape = 27, Space = 32, A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z, UpArrow = 273, DownArrow, RightArrow, LeftArrow }

public static class Input
{
    // A press lasts the coming frame; a hold, until released.
    static HashSet<object> down = new(), held = new();
    public static Vector3 mousePosition;
    public static Vector2 mouseScrollDelta;
    public static void PressKey(KeyCode k) => down.Add(k);
    public static void PressMouseButton(int b) => down.Add(b);
    public static void HoldMouseButton(int b, bool hold) => Hold(b, hold);
    static void Hold(object o, bool hold) { if (hold) held.Add(o); else held.Remove(o); }
    public static bool GetKeyDown(KeyCode k) => down.Contains(k);
    public static bool GetKey(KeyCode k) => down.Contains(k) || held.Contains(k);
    public static bool GetMouseButtonDown(int b) => down.Contains(b);
    public static bool GetMouseButton(int b) => down.Contains(b) || held.Contains(b);
    public static float GetAxisRaw(string axis) => axis == "Horizontal" ? (GetKey(KeyCode.D) || GetKey(KeyCode.RightArrow) ? 1 : 0) - (GetKey(KeyCode.A) || GetKey(KeyCode.LeftArrow) ? 1 : 0) : 0;
    internal static void Clear() { down.Clear(); mouseScrollDelta = default; }
}

public static class Cursor { public static bool visible = true; }
public static class Screen { public static int width = 1280, height = 720; }
/// <summary>
/// This stub draws nothing and always returns false, unlike Unity, which draws the button and
/// returns true when it is clicked.
/// </summary>
public static class GUI { public static bool Button(Rect position, string text) => false; }
