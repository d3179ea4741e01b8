using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Mirror;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// Does what a player does, one typed line at a time, over as many frames as it takes, and
/// delivers the input and pointer events that the engine would.
/// </summary>
public class Player
{
    public readonly Scene scene;
    readonly ConcurrentQueue<string> lines = new ConcurrentQueue<string>();
    IEnumerator current;
    Component hovered;

    public Player(Scene scene)
    {
        this.scene = scene;
        NetworkClient.RegisterHandler<DebugMessage>(PrintReply, false);
        // The first frame starts the scene, so nothing typed meets a login screen not yet set up.
        Application.RunFrame();
    }

    public bool Busy => current != null || !lines.IsEmpty;

    public void Type(string line) => lines.Enqueue(line);

    public void Frame()
    {
        if (current == null && lines.TryDequeue(out string line))
            current = Run(line);
        try
        {
            if (current != null && !current.MoveNext())
                current = null;
        }
        catch (Exception e)
        {
            // As the engine does with an exception in an input handler: logged, and the loop goes on.
            UnityEngine.Debug.Log(e);
            current = null;
        }
        // The online scene replaces the login screen once this client's player is in it.
        scene.loginMain.SetActive(ClientScene.localPlayer == null);
        Application.RunFrame();
    }

    static void PrintReply(NetworkConnection conn, DebugMessage m)
    {
        Console.ForegroundColor = (ConsoleColor)m.color;
        Console.WriteLine(m.message);
        Console.ResetColor();
    }

    static PointerEventData Pointer() => new PointerEventData(EventSystem.current);

    Component Slot(string window, int n) => window == "player" ? scene.equipment[n]
        : scene.inventorySlots.Cast<Transform>().Select(t => t.GetComponent<InventorySlot>()).FirstOrDefault(s => s.slotNumber == n);

    void Hover(Component target)
    {
        if (hovered is IPointerExitHandler exit)
            exit.OnPointerExit(Pointer());
        hovered = target;
        if (hovered is IPointerEnterHandler enter)
            enter.OnPointerEnter(Pointer());
    }

    void Fill(string[] w)
    {
        scene.username.text = w.Length > 1 ? w[1] : "";
        scene.password.text = w.Length > 2 ? w[2] : "";
    }

    IEnumerator Run(string line)
    {
        string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        string rest = string.Join(" ", w.Skip(1));
        switch (w.FirstOrDefault())
        {
            case "server":
                scene.serverButton.onClick.Invoke();
                break;
            case "host":
                Fill(w);
                scene.hostButton.onClick.Invoke();
                break;
            case "register":
                Fill(w);
                scene.registerButton.onClick.Invoke();
                break;
            case "login":
                Fill(w);
                scene.connectButton.onClick.Invoke();
                break;
            case "address":
                scene.address.text = rest;
                break;
            case "popup":
                scene.popupButton.onClick.Invoke();
                break;
            case "chat":
                Input.PressKey(KeyCode.Return);
                yield return null;
                scene.chatInput.text = rest;
                Input.PressKey(KeyCode.Return);
                break;
            case "key":
                Input.PressKey(Enum.Parse<KeyCode>(w[1], true));
                break;
            case "hover":
                Hover(w.Length > 2 ? Slot(w[1], int.Parse(w[2])) : null);
                break;
            case "click":
                int button = int.Parse(w[1]);
                Input.PressMouseButton(button);
                (hovered as IPointerDownHandler)?.OnPointerDown(Pointer());
                yield return null;
                (hovered as IPointerUpHandler)?.OnPointerUp(Pointer());
                break;
            case "drag":
                Hover(Slot(w[1], int.Parse(w[2])));
                Component pressed = hovered;
                Input.PressMouseButton(0);
                Input.HoldMouseButton(0, true);
                (pressed as IPointerDownHandler)?.OnPointerDown(Pointer());
                yield return null;
                Hover(Slot(w[3], int.Parse(w[4])));
                yield return null;
                Input.HoldMouseButton(0, false);
                (pressed as IPointerUpHandler)?.OnPointerUp(Pointer());
                break;
            case "scroll":
                (w[1] == "up" ? scene.scrollUpButton : scene.scrollDownButton).onClick.Invoke();
                break;
            case "console":
                if (!NetworkClient.active)
                    scene.manager.StartClient();
                float until = Time.time + 5;
                while (!NetworkClient.isConnected && Time.time < until)
                    yield return null;
                NetworkClient.Send(new ConsoleMessage { message = rest });
                break;
            case "wait":
                float end = Time.time + float.Parse(w[1]);
                while (Time.time < end)
                    yield return null;
                break;
            case "show":
                Console.WriteLine(Show());
                break;
            case "quit":
                Application.Quit();
                break;
        }
        yield return null;
    }

    /// <summary>
    /// Every text the screen shows now, one per line with its object.
    /// </summary>
    public string Show()
    {
        var texts = UnityEngine.Object.FindObjectsOfType<TMP_Text>().Select(t => (t.gameObject.name, t.text))
            .Concat(UnityEngine.Object.FindObjectsOfType<TMP_InputField>().Select(t => (t.gameObject.name, t.text)));
        return string.Join("\n", texts.Where(t => t.text != "").Select(t => $"{t.name}: {t.text}"));
    }
}

public static class Program
{
    public static void Main()
    {
        Player player = new Player(Scene.Build());
        new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null)
                player.Type(line);
        }) { IsBackground = true }.Start();

        Stopwatch frame = new Stopwatch();
        while (!Application.isQuitting)
        {
            frame.Restart();
            player.Frame();
            int left = 16 - (int)frame.ElapsedMilliseconds;
            if (left > 0)
                Thread.Sleep(left);
        }
        player.scene.manager.StopHost();
    }
}
