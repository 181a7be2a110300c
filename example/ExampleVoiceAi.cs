using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using LethalMimics;

namespace MimicsExample;

/// <summary>
/// The short example AI add-on, from its own assembly: it keeps each owner's latest utterance as that
/// owner's next line, and when a player speaks it answers at once through an enemy near another player.
/// </summary>
public sealed class ExampleVoiceAi : IMimicVoiceAi
{
    private readonly ManualLogSource log = Logger.CreateLogSource("ExampleAI");
    private readonly Dictionary<ulong, (float[] Samples, int Rate)> lines = new();

    public ExampleVoiceAi()
    {
        MimicsApi.VoiceAi = this;
        MimicsApi.HostSessionStarted += manager => log.LogInfo($"Host session started ({manager.name}).");
    }

    public bool Active { get; set; }

    public float LineChance => 0.5f;

    public void OnSpeech(ulong owner, float[] samples, int sampleRate)
    {
        log.LogInfo($"OnSpeech from client {owner}: {samples.Length / (float)sampleRate:0.00}s at {sampleRate} Hz");
        lines[owner] = (samples, sampleRate);
        Answer(owner);
    }

    public void OnRecordedClip(ulong owner, float[] samples, int sampleRate)
        => log.LogInfo($"OnRecordedClip from client {owner}: {samples.Length / (float)sampleRate:0.00}s at {sampleRate} Hz");

    public void OnPlayerLeft(ulong owner)
    {
        log.LogInfo($"OnPlayerLeft: client {owner}");
        lines.Remove(owner);
    }

    public IEnumerable<ulong> OwnersWithLines() => lines.Keys.ToList();

    public bool TryTakeLine(ulong owner, out float[] samples, out int sampleRate)
    {
        var found = lines.Remove(owner, out var line);
        (samples, sampleRate) = found ? line : (null, 0);
        return found;
    }

    /// <summary>An enemy near another living player speaks the owner's line straight away.</summary>
    private void Answer(ulong owner)
    {
        var manager = MimicManager.Instance;
        if (manager == null || !manager.AiAllowedFor(owner)) return;
        foreach (var listener in StartOfRound.Instance.allPlayerScripts.Where(p => p.isPlayerControlled && !p.isPlayerDead && p.actualClientId != owner))
        {
            var enemy = manager.EnemyThatCouldBe(owner, listener);
            if (enemy == null || !TryTakeLine(owner, out var samples, out var rate)) continue;
            manager.MarkBusy(enemy, 1f);
            log.LogInfo($"Answering as client {owner} through {enemy.name} near client {listener.actualClientId}.");
            manager.HostPlayGenerated(enemy, owner, samples, rate);
            return;
        }
    }
}
