using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Mirror;
using UnityEngine;
using Xunit;

public class ChatTests
{

    static Child Serve(Game g, params string[] names)
    {
        Child s = g.Server();
        foreach (string n in names)
        {
            g.Type($"register {n} pw");
            Assert.True(g.Shows("Account created"), g.Output);
            g.Type("popup");
        }
        return s;
    }

    static void Login(Game g, string n, string how = "login")
    {
        g.Type($"{how} {n} pw");
        Assert.True(g.Shows("playerNameText: " + n), g.Output);
    }

    static bool Sees(Game g, Child c, string t) => g.Until(() => { c.Type("show"); Thread.Sleep(100); return c.Output.Contains(t); });

    static void Says(Game g, string line, string reply)
    {
        g.Type("console " + line);
        Assert.True(g.Until(() => g.Output.Contains(reply)), line + "\n" + g.Output);
    }

    [Fact]
    public void TwoClientsChatAndScroll()
    {
        using Game g = new Game();
        string a = Game.Unique("ca"), b = Game.Unique("cb");
        Serve(g, a, b);
        Login(g, a);
        Child c = g.Child($"login {b} pw");
        Assert.True(Sees(g, c, "playerNameText: " + b), c.Output);
        c.Type("chat hello");
        Assert.True(g.Shows($"{b}: hello"), g.Output);
        g.Type("chat", "chat after");
        Assert.True(g.Shows($"{a}: after"), g.Output);
        Assert.True(Sees(g, c, $"{a}: after"), c.Output);
        Chat chat = Object.FindObjectOfType<Chat>();
        Assert.Equal(2, chat.messages.Count);
        g.Type("chat m1", "chat m2", "chat m3", "chat m4");
        Assert.True(g.Shows($"{a}: m4"), g.Output);
        Assert.DoesNotContain("hello", g.player.Show());
        g.Type("scroll up", "scroll up", "scroll up");
        Assert.Contains($"{b}: hello", g.player.Show());
        g.Type("scroll down");
        string s = g.player.Show();
        Assert.Contains($"{a}: m3", s);
        Assert.DoesNotContain($"{a}: m4", s);
        Assert.DoesNotContain("hello", s);
    }

    [Fact]
    public void ConsoleCommands()
    {
        using Game g = new Game();
        string a = Game.Unique("co");
        Child s = Serve(g, a);
        Login(g, a);
        Says(g, "help say", "say: Sends");
        Assert.DoesNotContain("tp: Teleports", g.Output);
        Says(g, "help", "tp: Teleports");
        Assert.Contains("restart: Restarts", g.Output);
        Assert.Contains("additem: Adds", g.Output);
        Says(g, "say hi all", "[Server]: hi all");
        Assert.True(g.Shows("SYSTEM: hi all"), g.Output);
        Says(g, "playing", ": " + a);
        string id = Regex.Match(g.Output, @"(\d+): " + a).Groups[1].Value;
        Says(g, $"additem {a} 2 0 5", $"Added Slime Gelx5 to player: {a}");
        Says(g, $"additem {id} 2 2 5", $"Added Rusty Keyx1 to player: {id}");
        g.Type("key I");
        Assert.True(g.Shows("InventorySlotAmount: 5"), g.Output);
        g.Type($"console tp {a} 5 7");
        Assert.True(g.Until(() => ClientScene.localPlayer.transform.position == new Vector3(5, 7, 0)), g.Output);
        g.Type("console restart");
        Assert.True(s.process.WaitForExit(20000));
    }

    [Fact]
    public void ConsoleErrorsWithoutLogin()
    {
        using Game g = new Game();
        Serve(g);
        // From another machine (this one's network address) the console is refused.
        IPAddress far = NetworkInterface.GetAllNetworkInterfaces().SelectMany(i => i.GetIPProperties().UnicastAddresses).Select(a => a.Address)
            .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a));
        if (far != null)
        {
            g.Type("address " + far, "console say far");
            Assert.False(g.Until(() => g.Output.Contains("[Server]: far"), 3), g.Output);
            g.scene.manager.StopClient();
            g.Type("address 127.0.0.1");
        }
        Says(g, "say", "Not enough arguments");
        Says(g, "additem x 2 0", "Invalid argument count");
        Says(g, "additem nobody 2 0 5", "Player does not exist");
        Says(g, "additem nobody 2 zero 5", "Syntax error");
        Assert.DoesNotContain("Exception", g.Output);
    }

    [Fact]
    public void HostSeesOwnChatAndSay()
    {
        using Game g = new Game();
        string h = Game.Unique("ch");
        Child s = Serve(g, h);
        s.process.Kill(true);
        s.process.WaitForExit();
        Login(g, h, "host");
        g.Type("chat mine");
        Assert.True(g.Shows($"{h}: mine"), g.Output);
        Says(g, "say yo", "[Server]: yo");
        Assert.True(g.Shows($"{h}: yo"), g.Output);
        Says(g, "playing", ": " + h);
        Chat chat = Object.FindObjectOfType<Chat>();
        for (int i = 0; i <= 100; i++)
            chat.SendMessage("n" + i);
        Assert.True(g.Until(() => chat.messages.Count == 100 && chat.messages[0].message == "n100"), g.Output);
        Assert.Equal("n1", chat.messages[99].message);
        Assert.DoesNotContain("Exception", g.Output);
    }
}
