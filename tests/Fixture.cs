using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using Mirror;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// One game process in this test: the database stand-in (shared by every test, started once),
/// the scene built as the start program builds it, and a player typing lines. Dispose stops the
/// networking and clears the scene for the next test.
/// </summary>
public class Game : IDisposable
{
    public static readonly string Root = FindRoot();
    static readonly MongoServer.Server database = StartDatabase();

    public readonly Player player;
    public Scene scene => player.scene;
    readonly List<Process> children = new List<Process>();
    readonly StringWriter output = new StringWriter();
    readonly TextWriter console = Console.Out;

    // Explicit, so the database and the port are set up before the first scene is built.
    static Game() { }

    public Game()
    {
        Console.SetOut(output);
        player = new Player(Scene.Build());
        Frames(2);
    }

    static string FindRoot([CallerFilePath] string file = "") => Path.GetDirectoryName(Path.GetDirectoryName(file));

    static MongoServer.Server StartDatabase()
    {
        MongoServer.Server server = MongoServer.Server.Start(0, Path.Combine(Root, "data"));
        Environment.SetEnvironmentVariable("MONGODB_URI", $"mongodb://127.0.0.1:{server.Port}/game");
        TcpListener free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        Environment.SetEnvironmentVariable("GAME_PORT", ((IPEndPoint)free.LocalEndpoint).Port.ToString());
        free.Stop();
        Resources.root = Path.Combine(Root, "Assets", "Resources");
        return server;
    }

    public static string Unique(string name) => name + Guid.NewGuid().ToString("N").Substring(0, 6);

    /// <summary>What this process printed so far.</summary>
    public string Output => output.ToString();

    public void Frames(int count)
    {
        for (int i = 0; i < count; i++)
        {
            player.Frame();
            Thread.Sleep(5);
        }
    }

    /// <summary>Runs frames until the condition holds or the time is up.</summary>
    public bool Until(Func<bool> condition, double seconds = 20)
    {
        Stopwatch watch = Stopwatch.StartNew();
        while (!condition())
        {
            if (watch.Elapsed.TotalSeconds > seconds)
                return false;
            Frames(1);
        }
        return true;
    }

    /// <summary>Types the lines and runs frames until they are done.</summary>
    public void Type(params string[] lines)
    {
        foreach (string line in lines)
            player.Type(line);
        Assert.True(Until(() => !player.Busy, 60), "typed lines did not finish");
    }

    public bool Shows(string text, double seconds = 20) => Until(() => player.Show().Contains(text), seconds);

    /// <summary>Starts the example as another process (a server or another client) with the same database.</summary>
    public Child Child(params string[] lines)
    {
        Child child = new Child(lines);
        children.Add(child.process);
        return child;
    }

    /// <summary>A dedicated server in another process, once it runs (the login screen waits only 5 s).</summary>
    public Child Server()
    {
        Child server = Child("server", "show");
        Assert.True(server.Prints("Address:", 60));
        return server;
    }

    /// <summary>Registers an account through a dedicated server in another process, then stops it.</summary>
    public void Register(string name, string password)
    {
        Child server = Server();
        Type($"register {name} {password}");
        Assert.True(Shows("Account created successfully"), Output);
        Type("popup");
        server.process.Kill(true);
        server.process.WaitForExit();
    }

    /// <summary>Registers an account and plays it on a host in this process.</summary>
    public void Host(string name)
    {
        Register(name, "pw");
        Type($"host {name} pw");
        Assert.True(Shows("playerNameText: " + name), Output);
    }

    public void Dispose()
    {
        foreach (Process p in children)
        {
            if (!p.HasExited)
                p.Kill(true);
            p.WaitForExit();
        }
        scene.manager.StopHost();
        foreach (Transform t in UnityEngine.Object.FindObjectsOfType<Transform>().Where(t => t.parent == null))
            UnityEngine.Object.Destroy(t.gameObject);
        Application.RunFrame();
        Application.isQuitting = false;
        Console.SetOut(console);
    }
}

public class Child
{
    public readonly Process process;
    readonly StringBuilder output = new StringBuilder();

    public Child(string[] lines)
    {
        ProcessStartInfo info = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "example.dll"))
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            WorkingDirectory = Game.Root,
        };
        process = Process.Start(info);
        process.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
        process.BeginOutputReadLine();
        Type(lines);
    }

    public string Output { get { lock (output) return output.ToString(); } }

    public void Type(params string[] lines)
    {
        foreach (string line in lines)
            process.StandardInput.WriteLine(line);
        process.StandardInput.Flush();
    }

    public bool Prints(string text, double seconds = 30)
    {
        Stopwatch watch = Stopwatch.StartNew();
        while (!Output.Contains(text))
        {
            if (watch.Elapsed.TotalSeconds > seconds)
                return false;
            Thread.Sleep(50);
        }
        return true;
    }
}
