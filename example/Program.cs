/*
 * Reads the mode and options, builds a World, and starts its NetworkManager as host or client. A
 * background thread feeds stdin lines into a blocking queue. The main loop handles quit and wait
 * itself, passes other commands to World.Command, and then runs one frame.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using MimicsExample;

// The example: host|client [--port N] [--config FILE] [--out DIR] [--ai], then commands on stdin.
if (args.Length == 0 || (args[0] != "host" && args[0] != "client"))
{
    Console.Error.WriteLine("usage: host|client [--port N] [--config FILE] [--out DIR] [--ai]");
    return 2;
}

// Gives the word after the flag, or the fallback when the flag is absent or is the last word, so a
// trailing --port gives 7777.
string Option(string name, string fallback) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : fallback;

using var world = new World(Option("--config", "LethalMimics.cfg"), Option("--out", "out"), Array.IndexOf(args, "--ai") >= 0);
world.Net.ConnectionPort = ushort.Parse(Option("--port", "7777"));
if (!(args[0] == "host" ? world.Net.StartHost() : world.Net.StartClient())) return 1;
Console.WriteLine($"[example] {args[0]} on port {world.Net.ConnectionPort}");

var commands = new BlockingCollection<string>();
new Thread(() =>
{
    while (Console.ReadLine() is { } line) commands.Add(line);
    // End of input queues quit, so the program then returns 0.
    commands.Add("quit");
}) { IsBackground = true }.Start();

// Frames run in real time; a "wait" holds further commands back for that long.
var clock = Stopwatch.StartNew();
var frames = 0;
var waitUntil = 0.0;
while (true)
{
    // At frame 100 (2.0 s), "wait 1.5" sets waitUntil to 3.5, which holds later commands back
    // until frame 175.
    while (frames * World.FrameSeconds >= waitUntil && commands.TryTake(out var line))
    {
        var words = line.Split('#')[0].Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) continue;
        if (words[0] == "quit") return 0;
        if (words[0] == "wait") waitUntil = (frames * World.FrameSeconds) + double.Parse(words[1], System.Globalization.CultureInfo.InvariantCulture);
        else world.Command(line);
    }

    world.Frame();
    frames++;
    // The loop sleeps only when game time is ahead of the wall clock; when it falls behind, frames
    // run back to back.
    var ahead = (frames * World.FrameSeconds) - clock.Elapsed.TotalSeconds;
    if (ahead > 0) Thread.Sleep(TimeSpan.FromSeconds(ahead));
}
