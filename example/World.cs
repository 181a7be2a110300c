/*
 * Plays the loader and the game around the plug-in. The constructor adds the Plugin, whose
 * constructor reads Paths.PluginConfigFile. It then builds one Game object holding network, round,
 * enemy manager and voice chat, plus four player slots, and hooks every AudioSource start. Each
 * Frame steps the stub player loop and prints voice-mute and on-screen text changes. Command turns
 * text lines into changes of players, enemies, phase, microphone input, keys and AI state, and
 * OnAudio saves each played clip as a numbered WAV file.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using Dissonance;
using GameNetcodeStuff;
using LethalMimics;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.InputSystem;

namespace MimicsExample;

/// <summary>
/// The host's part: what BepInEx, the game and the Unity player loop do around the plug-in. It loads
/// <see cref="Plugin"/> with its config file, sets up the round, players, enemies and voice chat, runs
/// frames, carries out the example's commands and prints what happens.
/// </summary>
public sealed class World : IDisposable
{
    /// <summary>
    /// Is 0.02 s of game time per frame, or 50 frames per game second; Program also uses it to keep
    /// frames in step with real time.
    /// </summary>
    public const float FrameSeconds = 0.02f;

    private readonly string outDir;
    /// <summary>
    /// Counts saved clips so that files are named 001.wav, 002.wav and so on.
    /// </summary>
    private int played;
    /// <summary>
    /// Holds the last printed screen text, so a line is printed only when the labels change.
    /// </summary>
    private string screen = "";
    private bool muted;

    public World(string configFile, string outDir, bool withAi)
    {
        this.outDir = outDir;
        if (withAi) Ai = new ExampleVoiceAi();

        // BepInEx loads the plug-ins before the game's scene exists.
        Paths.PluginConfigFile = configFile;
        // Paths.PluginConfigFile must already be set here, because the plug-in's base constructor
        // opens its config file while AddComponent runs.
        new GameObject("BepInEx_Manager").AddComponent<Plugin>();

        var game = new GameObject("Game");
        Net = game.AddComponent<NetworkManager>();
        Round = game.AddComponent<StartOfRound>();
        Enemies = game.AddComponent<RoundManager>();
        Comms = game.AddComponent<DissonanceComms>();
        // VoiceRecorder reaches voice chat only through StartOfRound's voiceChatModule, so this
        // link is what lets it record.
        Round.voiceChatModule = Comms;
        // Makes one mixer group per player slot, named VoicePlayer0 to VoicePlayer3.
        game.AddComponent<SoundManager>().playerVoiceMixers =
            Enumerable.Range(0, 4).Select(i => new AudioMixerGroup($"VoicePlayer{i}")).ToArray();
        Round.allPlayerScripts = Enumerable.Range(0, 4).Select(NewPlayer).ToArray();
        // Every Play on any AudioSource now reaches OnAudio; Dispose removes the handler again.
        AudioSource.Started += OnAudio;
    }

    public NetworkManager Net { get; }
    public StartOfRound Round { get; }
    public RoundManager Enemies { get; }
    public DissonanceComms Comms { get; }
    public ExampleVoiceAi Ai { get; }

    public void Frame()
    {
        PlayerLoop.Step(FrameSeconds);
        if (Comms.IsMuted != muted)
        {
            muted = Comms.IsMuted;
            Console.WriteLine(muted ? "[voice] muted" : "[voice] unmuted");
        }

        var text = string.Join(" | ", GUI.Drawn);
        if (text == screen) return;
        screen = text;
        Console.WriteLine("[screen] " + (text.Length == 0 ? "(nothing)" : text));
    }

    /// <summary>Runs frames for that much game time, as fast as they go.</summary>
    public void Run(float seconds)
    {
        // Runs one frame per 0.02 s step of t, so 1 s gives about 50 frames; how the last step
        // falls depends on float rounding of t.
        for (var t = 0f; t < seconds; t += FrameSeconds) Frame();
    }

    public void Command(string line)
    {
        // Drops the text after # and splits the rest on spaces. For example, "player 7 1 0 2
        // inside" gives client 7 at (1, 0, 2), inside.
        var w = line.Split('#')[0].Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (w.Length == 0) return;
        switch (w[0])
        {
            case "player":
                SetPlayer(ulong.Parse(w[1]), Position(w, 2), w.Contains("inside"), w.Contains("dead"));
                break;
            case "enemy":
                // The enemy's name is written with _ for spaces. The enemy counts as outside
                // unless the word inside appears.
                SetEnemy(ulong.Parse(w[1]), w[2].Replace('_', ' '), Position(w, 3), !w.Contains("inside"));
                break;
            case "kill":
                // Marks the spawned enemy with that NetworkObjectId as dead; First throws when no
                // enemy has that id.
                Enemies.SpawnedEnemies.First(e => e.NetworkObjectId == ulong.Parse(w[1])).isEnemyDead = true;
                break;
            case "ship":
            case "land":
                Round.inShipPhase = w[0] == "ship";
                break;
            case "mic":
                Comms.PlayMicrophoneFile(w[1]);
                break;
            case "press":
            case "release":
                InputSystem.SetControl(w[1], w[0] == "press");
                break;
            case "ai":
                Ai.Active = w[1] == "on";
                Console.WriteLine($"[example] AI {w[1]}");
                break;
            case "recent":
                foreach (var e in MimicManager.Instance.RecentMimics(60f))
                    Console.WriteLine($"[recent] {e.Enemy.name} spoke as client {e.Owner} at {e.Time:0.0}s");
                break;
            default:
                Console.WriteLine($"[example] unknown command: {line}");
                break;
        }
    }

    public void Dispose()
    {
        AudioSource.Started -= OnAudio;
        Net.Shutdown();
        // Destroys every object that has a behaviour, so a World built after this one starts with
        // an empty loop.
        PlayerLoop.Reset();
        if (Ai != null) MimicsApi.VoiceAi = null;
    }

    /// <summary>
    /// Reads three invariant-culture floats starting at w[at]; "1.5 0 -2" gives (1.5, 0, -2)
    /// whatever the system locale.
    /// </summary>
    private static Vector3 Position(string[] w, int at) =>
        new Vector3(float.Parse(w[at], CultureInfo.InvariantCulture), float.Parse(w[at + 1], CultureInfo.InvariantCulture), float.Parse(w[at + 2], CultureInfo.InvariantCulture));

    /// <summary>
    /// Makes the player with a child "Voice" source. Its custom rolloff curve falls in a straight
    /// line from full volume at the source to silence at 50 m.
    /// </summary>
    private static PlayerControllerB NewPlayer(int slot)
    {
        var player = new GameObject($"Player{slot}").AddComponent<PlayerControllerB>();
        player.playerClientId = (ulong)slot;
        var voice = new GameObject("Voice").AddComponent<AudioSource>();
        voice.transform.SetParent(player.transform, false);
        voice.rolloffMode = AudioRolloffMode.Custom;
        voice.maxDistance = 50f;
        voice.SetCustomCurve(AudioSourceCurveType.CustomRolloff, new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 0f)));
        player.currentVoiceChatAudioSource = voice;
        return player;
    }

    private void SetPlayer(ulong clientId, Vector3 at, bool inside, bool dead)
    {
        // Reuses the slot that already holds this client, alive or dead; otherwise it takes the
        // first slot that is neither controlled nor dead. First throws when all four slots are
        // taken.
        var player = Round.allPlayerScripts.FirstOrDefault(p => (p.isPlayerControlled || p.isPlayerDead) && p.actualClientId == clientId)
            ?? Round.allPlayerScripts.First(p => !p.isPlayerControlled && !p.isPlayerDead);
        player.actualClientId = clientId;
        player.transform.position = at;
        player.isInsideFactory = inside;
        player.isPlayerDead = dead;
        // A dead player is not controlled, but isPlayerDead still keeps the slot tied to its
        // client.
        player.isPlayerControlled = !dead;
    }

    private void SetEnemy(ulong id, string name, Vector3 at, bool outside)
    {
        // An existing id only moves the enemy; the name counts only when the enemy is first
        // created. A new enemy gets an eye 1.6 m above its root, is spawned and is added to
        // SpawnedEnemies.
        var enemy = Enemies.SpawnedEnemies.FirstOrDefault(e => e.NetworkObjectId == id);
        if (enemy == null)
        {
            var go = new GameObject($"{name} #{id}");
            var netObject = go.AddComponent<NetworkObject>();
            netObject.NetworkObjectId = id;
            enemy = go.AddComponent<EnemyAI>();
            enemy.enemyType = ScriptableObject.CreateInstance<EnemyType>();
            enemy.enemyType.enemyName = name;
            enemy.eye = new GameObject("Eye").transform;
            enemy.eye.SetParent(go.transform, false);
            enemy.eye.localPosition = new Vector3(0f, 1.6f, 0f);
            netObject.Spawn();
            Enemies.SpawnedEnemies.Add(enemy);
        }

        enemy.transform.position = at;
        enemy.isOutside = outside;
    }

    private void OnAudio(AudioSource source)
    {
        var clip = source.clip;
        // Reads the whole clip as interleaved floats, so the buffer holds samples times channels
        // values.
        var samples = new float[clip.samples * clip.channels];
        clip.GetData(samples, 0);
        Directory.CreateDirectory(outDir);
        var file = Path.Combine(outDir, $"{++played:000}.wav");
        WriteWav(file, samples, clip.frequency, clip.channels);
        // Names the source by parent/object and, when there is a grandparent, puts that name
        // first. A player's voice prints as Player0/Voice.
        var path = source.transform.parent != null ? source.transform.parent.gameObject.name + "/" + source.gameObject.name : source.gameObject.name;
        var owner = source.transform.parent?.parent;
        Console.WriteLine(FormattableString.Invariant(
            $"[audio] {(owner != null ? owner.gameObject.name + "/" : "")}{path} at {source.transform.position}: {clip.length:0.00}s, {clip.frequency} Hz, pitch {source.pitch:0.00}, volume {source.volume:0.00}, 3D {source.spatialBlend:0.#}, rolloff {source.rolloffMode} {source.minDistance:0.#}-{source.maxDistance:0.#} m, mixer {(source.outputAudioMixerGroup != null ? source.outputAudioMixerGroup.name : "none")} -> {file}"));
    }

    /// <summary>
    /// Writes a 16-bit PCM WAV file. For 1 s of mono at 16000 Hz, the data size is 32000 bytes, the
    /// RIFF size 32036, the byte rate 32000 and the block align 2.
    /// </summary>
    public static void WriteWav(string file, float[] samples, int rate, int channels)
    {
        using var w = new BinaryWriter(File.Create(file));
        w.Write("RIFF"u8);
        w.Write(36 + (samples.Length * 2));
        w.Write("WAVEfmt "u8);
        w.Write(16);
        w.Write((short)1);
        w.Write((short)channels);
        w.Write(rate);
        w.Write(rate * channels * 2);
        w.Write((short)(channels * 2));
        w.Write((short)16);
        w.Write("data"u8);
        w.Write(samples.Length * 2);
        // Clamps each sample to [-1, 1] and scales it by 32767, so 1.5 is written as 32767.
        foreach (var s in samples) w.Write((short)(Math.Clamp(s, -1f, 1f) * 32767f));
    }
}
