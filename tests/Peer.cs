using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace PelraNix.Tests;

/// <summary>
/// One run of the built host (example/), a server or a client, fed commands on stdin.
/// </summary>
sealed class Peer : IDisposable {
    internal static readonly string Root = FindRoot();
    private readonly Process process;
    private readonly List<string> lines = new List<string>();

    private Peer(string arguments) {
        string configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent.Name;
        var start = new ProcessStartInfo("dotnet", Path.Combine(Root, "example", "bin", configuration, "net10.0", "Example.dll") + " " + arguments) {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false
        };
        process = Process.Start(start);
        process.OutputDataReceived += (sender, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
        process.ErrorDataReceived += (sender, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
    }

    internal static Peer Server(string data, int port, string mods = null) {
        var server = new Peer($"server --world {Path.Combine(Root, "example", "world.txt")} --data {data} --port {port}" + (mods == null ? "" : " --mods " + mods));
        server.WaitFor(line => line.Contains("Shared pin server ready") || line.Contains("disabled"));
        return server;
    }

    internal static Peer Client(string name, string data, int port, string mods = null) {
        var client = new Peer($"client --name {name} --data {data} --port {port}" + (mods == null ? "" : " --mods " + mods));
        client.WaitFor(line => line.Contains("snapshot received") || line.Contains("disabled"));
        // The plug-in takes the map over on its tick after the snapshot; pins placed before that stay local.
        client.Send("wait 0.5");
        return client;
    }

    internal static int FreePort() {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    internal static string NewDataFolder() {
        string folder = Path.Combine(Path.GetTempPath(), "pelranix-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    internal string[] Lines { get { lock (lines) return lines.ToArray(); } }

    internal void Send(string command) { process.StandardInput.WriteLine(command); }

    /// <summary>
    /// Stops or resumes the process, so what peers send meanwhile is taken together when it resumes.
    /// </summary>
    internal void Pause(bool paused) { Process.Start("kill", (paused ? "-STOP " : "-CONT ") + process.Id).WaitForExit(); }

    /// <summary>
    /// Waits for a line printed from now on that matches.
    /// </summary>
    internal string WaitFor(Func<string, bool> match, int seconds = 20) {
        int from = Lines.Length;
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < deadline) {
            var found = Lines.Skip(from).FirstOrDefault(match);
            if (found != null) return found;
            Thread.Sleep(50);
        }
        throw new TimeoutException("No matching line in:\n" + string.Join("\n", Lines));
    }

    /// <summary>
    /// One listing of the map: its pin lines.
    /// </summary>
    internal string[] Map() {
        Send("map");
        string header = WaitFor(line => line.StartsWith("map "));
        int count = int.Parse(header.Split(' ')[^2]);
        int from = Array.LastIndexOf(Lines, header) + 1;
        var deadline = DateTime.UtcNow.AddSeconds(5);
        while (Lines.Length < from + count && DateTime.UtcNow < deadline) Thread.Sleep(20);
        return Lines.Skip(from).Take(count).ToArray();
    }

    /// <summary>
    /// Lists the map until the listing satisfies the condition, and returns that listing.
    /// </summary>
    internal string[] MapUntil(Func<string[], bool> condition, int seconds = 20) {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        string[] pins;
        while (!condition(pins = Map())) {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("Map never matched:\n" + string.Join("\n", pins));
            Thread.Sleep(250);
        }
        return pins;
    }

    /// <summary>
    /// Sends the command until it prints a matching line.
    /// </summary>
    internal string Poll(string command, Func<string, bool> match, int seconds = 20) {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (true) {
            Send(command);
            try { return WaitFor(match, 1); }
            catch (TimeoutException) when (DateTime.UtcNow < deadline) { }
        }
    }

    internal static void WaitUntil(Func<bool> condition, int seconds = 20) {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition()) {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("Condition never held.");
            Thread.Sleep(100);
        }
    }

    internal string[] MapShows(string text) { return MapUntil(pins => pins.Any(pin => pin.Contains(text))); }

    internal string[] MapLacks(string text) { return MapUntil(pins => !pins.Any(pin => pin.Contains(text))); }

    public void Dispose() {
        try {
            Send("quit");
            if (!process.WaitForExit(10000)) process.Kill(true);
        } catch (Exception) {
            if (!process.HasExited) process.Kill(true);
        }
    }

    private static string FindRoot() {
        var folder = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(folder.FullName, "PelraNix.slnx"))) folder = folder.Parent;
        return folder.FullName;
    }
}

/// <summary>
/// A server and two clients, Alice and Bob, on a free port and fresh data folders (server/, alice/
/// and bob/ in Data), the given files written there first.
/// </summary>
sealed class Session : IDisposable {
    internal readonly int Port = Peer.FreePort();
    internal readonly string Data = Peer.NewDataFolder();
    internal readonly Peer Server;
    internal readonly Peer Alice, Bob;

    internal Session(string aliceMods = null, string bobMods = null, bool bob = true, string serverMods = null, (string Path, string Text)[] files = null) {
        foreach (var file in files ?? new (string, string)[0]) {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(Data, file.Path)));
            File.WriteAllText(Path.Combine(Data, file.Path), file.Text);
        }
        Server = Peer.Server(ServerData, Port, serverMods);
        Alice = Peer.Client("Alice", Path.Combine(Data, "alice"), Port, aliceMods);
        if (bob) Bob = Peer.Client("Bob", Path.Combine(Data, "bob"), Port, bobMods);
    }

    internal string ServerData { get { return Path.Combine(Data, "server"); } }

    public void Dispose() {
        Bob?.Dispose();
        Alice.Dispose();
        Server.Dispose();
    }
}
