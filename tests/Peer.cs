/*
 * Runs one peer of the example world for a test, with a fresh temporary folder for its config,
 * data and output. The constructor points the data folder at that temp directory, writes the
 * config only if none exists yet, builds a World, records every started AudioSource, starts
 * offline networking and runs two frames so the session is up before the test goes on. Static
 * helpers build and read message payloads in the same field order the manager uses. Test
 * parallelism is turned off because peers share process-wide state: an environment variable, a
 * static event and static singletons.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LethalMimics;
using MimicsExample;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LethalMimics.Tests;

/// <summary>One peer of the example's world, started offline as host (0) or client N, with its own folder.</summary>
internal sealed class Peer : IDisposable
{
    /// <summary>
    /// A config that fixes the mimic interval at 3 seconds, sets both chances to 1, and turns
    /// fragments and repeats off.
    /// </summary>
    public const string Fast = "[Mimics (host only)]\nMinInterval = 3\nMaxInterval = 3\nMimicChance = 1\nMinMimicShare = 1\nFragmentChance = 0\nRepeatChance = 0\n";

    public readonly World World;
    public readonly string Dir;
    /// <summary>
    /// Filled through the static AudioSource.Started event while this peer is alive.
    /// </summary>
    public readonly List<AudioSource> Played = [];

    public Peer(ulong id, string config = "", bool ai = false, ulong[] others = null, string dir = null)
    {
        // Passing an existing dir lets a second peer restart on the first peer's files.
        Dir = dir ?? Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Combine(Dir, "data"));
        // Environment variables are process-wide, so this moves the data folder for all code
        // running in the test, and ClipDir resolves under it.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Dir, "data"));
        // A config that already exists is kept, so edits made between two peers on the same folder
        // survive.
        if (!File.Exists(Config)) File.WriteAllText(Config, config);
        World = new World(Config, Path.Combine(Dir, "out"), ai);
        AudioSource.Started += Played.Add;
        // By default a host starts with no other peers and a client sees only the host, id 0.
        World.Net.StartOffline(id, others ?? (id == 0 ? [] : [0]));
        World.Frame();
        World.Frame();
    }

    public string Config => Path.Combine(Dir, "test.cfg");

    public string ClipDir => Path.Combine(Dir, "data", "LethalMimics", "clips");

    public MimicManager Manager => MimicManager.Instance;

    public string Screen => string.Join(" | ", GUI.Drawn);

    /// <summary>
    /// Message names on the wire carry the "LethalMimics." prefix, which callers leave off.
    /// </summary>
    public List<SentMessage> Sent(string name) => World.Net.Sent.Where(m => m.Name == "LethalMimics." + name).ToList();

    public void Receive(ulong sender, string name, byte[] bytes) => World.Net.Receive(sender, "LethalMimics." + name, bytes);

    public void Do(params string[] commands)
    {
        foreach (var c in commands) World.Command(c);
    }

    public void Key(string path, bool down)
    {
        InputSystem.SetControl(path, down);
        World.Frame();
    }

    /// <summary>The microphone plays a tone of that loudness.</summary>
    public void Mic(int rate, int channels, float seconds, float amplitude)
    {
        // Frames are rate times seconds, truncated, and each frame holds one sample per channel.
        var samples = new float[(int)(rate * seconds) * channels];
        // Integer division by channels gives every sample in a frame the same value, e.g. with two
        // channels i = 0 and 1 are both frame 0.
        for (var i = 0; i < samples.Length; i++) samples[i] = amplitude * MathF.Sin(i / channels * 2f * MathF.PI * 220f / rate);
        var file = Path.Combine(Dir, "mic.wav");
        World.WriteWav(file, samples, rate, channels);
        World.Command("mic " + file);
    }

    public void Dispose()
    {
        // Without unsubscribing, sounds started by later peers would also be added to this peer's
        // list.
        AudioSource.Started -= Played.Add;
        World.Dispose();
    }

    public static byte[] Bytes(Action<FastBufferWriter> write)
    {
        // The buffer starts at 64 bytes and may grow up to 2 MiB (1 << 21).
        using var w = new FastBufferWriter(64, Allocator.Temp, 1 << 21);
        write(w);
        return w.ToArray();
    }

    /// <summary>One transfer chunk as MimicManager writes it.</summary>
    public static byte[] Chunk(ulong owner, uint id, int rate, int total, int index, int count, byte[] part) => Bytes(w =>
    {
        w.WriteValueSafe(in owner);
        w.WriteValueSafe(in id);
        w.WriteValueSafe(in rate);
        w.WriteValueSafe(in total);
        w.WriteValueSafe(in index);
        w.WriteValueSafe(in count);
        var length = part.Length;
        w.WriteValueSafe(in length);
        w.WriteBytesSafe(part);
    });

    /// <summary>A whole 1.5 s clip at 8 kHz in one chunk.</summary>
    public static byte[] Clip(ulong owner, uint id)
    {
        // 12000 samples at 8000 Hz is 1.5 seconds.
        var samples = new float[12000];
        for (var i = 0; i < samples.Length; i++) samples[i] = 0.5f * MathF.Sin(i * 0.2f);
        var encoded = AudioCodec.EncodeMuLaw(samples);
        // Total equals the part length, with index 0 of a count of 1, so the whole clip fits in
        // one chunk.
        return Chunk(owner, id, 8000, encoded.Length, 0, 1, encoded);
    }

    public static (ulong Owner, uint Id, int Rate, int Total) Header(SentMessage m)
    {
        // Only the first four fields are read, in the same order Chunk writes them.
        var r = new FastBufferReader(m.Bytes, Allocator.None);
        r.ReadValueSafe(out ulong owner);
        r.ReadValueSafe(out uint id);
        r.ReadValueSafe(out int rate);
        r.ReadValueSafe(out int total);
        return (owner, id, rate, total);
    }

    public static byte[] Sync(bool consents) => Bytes(w =>
    {
        // A version byte of 2 comes before the consent flag.
        byte version = 2;
        w.WriteValueSafe(in version);
        w.WriteValueSafe(in consents);
    });

    public static byte[] Flag(bool value) => Bytes(w => w.WriteValueSafe(in value));
}
