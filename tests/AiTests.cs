/*
 * Checks host-AI voice sharing from both sides, driving each Peer offline with Receive and Do and
 * reading what it sent. Clients must show a notice matching the host's AiState and their own
 * choice. They must send Voice utterances only while consenting and not recording. The host must
 * announce its AI turning on and off, and pass only consenting players' speech and clips to the
 * AI. It must recheck consent when an utterance completes, and speak generated lines through a
 * nearby enemy, then withdraw them.
 */
using System;
using System.IO;
using System.Linq;
using Unity.Collections;
using Unity.Netcode;
using Xunit;

namespace LethalMimics.Tests;

public class AiTests
{
    /// <summary>
    /// Config text, given as a Peer's second argument, that makes the peer an opted-out client.
    /// </summary>
    private const string OptOut = "[AI Voice Sharing]\nShareVoiceWithHostAi = false\n";

    /// <summary>
    /// A one-chunk Voice payload (clip id 1, chunk 0 of 1) at 16000 Hz whose total is the byte
    /// count. With 3200 bytes the host logs 0.10 s, so there are two bytes per sample.
    /// </summary>
    private static byte[] Voice(ulong owner, int bytes) => Peer.Chunk(owner, 1, 16000, bytes, 0, 1, Enumerable.Repeat((byte)40, bytes).ToArray());

    [Fact]
    public void ClientsShowTheAiNoticeThatFitsTheirChoice()
    {
        using (var client = new Peer(1))
        {
            client.Receive(0, "AiState", Peer.Flag(true));
            client.World.Frame();
            Assert.Contains("your voice chat is sent to the host", client.Screen);
            client.Receive(0, "AiState", Peer.Flag(false));
            client.World.Frame();
            Assert.Contains("OFF", client.Screen);
        }

        using var optedOut = new Peer(1, OptOut);
        optedOut.Receive(0, "AiState", Peer.Flag(true));
        optedOut.World.Frame();
        Assert.Contains("You opted out", optedOut.Screen);
    }

    [Fact]
    public void TheHostTellsClientsWhenItsAiStartsAndStops()
    {
        using var host = new Peer(0, ai: true, others: [1]);
        host.Do("ai on");
        host.World.Frame();
        host.Do("ai off");
        host.World.Frame();
        // The first payload byte is 1 for on, so the two toggles must yield on, then off.
        Assert.Equal([true, false], host.Sent("AiState").Select(m => m.Bytes[0] == 1));
    }

    [Fact]
    public void AConsentingClientsUtterancesGoToTheHostButNotWhileRecording()
    {
        using (var client = new Peer(1))
        {
            client.Receive(0, "AiState", Peer.Flag(true));
            client.Mic(44100, 2, 0.4f, 0.3f);
            client.World.Run(0.6f);
            var voice = Peer.Header(Assert.Single(client.Sent("Voice")));
            Assert.Equal((1UL, 16000), (voice.Owner, voice.Rate));
            // 0.4 s at 16000 Hz with two bytes per sample is 12800 bytes, which is inside this
            // range.
            Assert.InRange(voice.Total, 12000, 13000);

            client.Mic(44100, 2, 0.5f, 0.3f);
            client.Key("<Keyboard>/j", true);
            client.World.Run(0.7f);
            client.Key("<Keyboard>/j", false);
            // Holding the record key suppresses utterances, so the count stays at the one sent
            // before.
            Assert.Single(client.Sent("Voice"));
        }

        using var optedOut = new Peer(1, OptOut);
        optedOut.Receive(0, "AiState", Peer.Flag(true));
        optedOut.Mic(44100, 2, 0.4f, 0.3f);
        optedOut.World.Run(0.6f);
        Assert.Empty(optedOut.Sent("Voice"));
    }

    [Fact]
    public void TheHostAiHearsAndGetsClipsOfConsentingPlayersOnly()
    {
        var log = new StringWriter();
        var console = Console.Out;
        Console.SetOut(log);
        try
        {
            using var host = new Peer(0, ai: true, others: [1, 2]);
            host.Do("ai on");
            // Client 2 reports no consent, so its Voice and Clip below must not reach the AI.
            host.Receive(2, "SyncRequest", Peer.Sync(false));
            host.Receive(1, "Voice", Voice(1, 3200));
            host.Receive(2, "Voice", Voice(2, 3200));
            Assert.Equal([1UL], host.World.Ai.OwnersWithLines());
            host.Receive(1, "Clip", Peer.Clip(1, 1));
            host.Receive(2, "Clip", Peer.Clip(2, 1));
        }
        finally
        {
            // Restores the console even when an assertion fails, so later tests don't write into
            // this log.
            Console.SetOut(console);
        }

        Assert.Contains("OnSpeech from client 1: 0.10s at 16000 Hz", log.ToString());
        Assert.Contains("OnRecordedClip from client 1: 1.50s at 8000 Hz", log.ToString());
        Assert.DoesNotContain("client 2:", log.ToString());
    }

    [Fact]
    public void ConsentIsCheckedAgainWhenTheLastChunkLands()
    {
        using var host = new Peer(0, ai: true, others: [1]);
        host.Do("ai on");
        // 20000 bytes are split as 16384 plus 3616. The AI turns off between the chunks, so the
        // completed utterance must be dropped despite consent at the first chunk.
        host.Receive(1, "Voice", Peer.Chunk(1, 1, 16000, 20000, 0, 2, new byte[16384]));
        host.Do("ai off");
        host.Receive(1, "Voice", Peer.Chunk(1, 1, 16000, 20000, 1, 2, new byte[3616]));
        Assert.Empty(host.World.Ai.OwnersWithLines());
    }

    [Fact]
    public void AGeneratedLineIsUsedWhenTheOwnerHasNoClips()
    {
        using var host = new Peer(0, Peer.Fast, ai: true, others: [1, 2]);
        host.Do("ai on");
        host.Receive(1, "Voice", Voice(1, 16000));
        host.Do("player 0 0 0 0", "player 1 100 0 0", "enemy 5 Flowerman 5 0 0");
        host.World.Run(4f);
        Assert.Single(host.Played);
        // Ids from 0x80000000 up mark lines the host generated.
        Assert.True(Peer.Header(Assert.Single(host.Sent("Clip"))).Id >= 0x80000000);
    }

    [Fact]
    public void TheExampleAddOnAnswersThroughANearbyEnemyAndTheLineIsWithdrawnLater()
    {
        using var host = new Peer(0, Peer.Fast, ai: true, others: [1, 2]);
        host.Do("player 0 0 0 0", "player 1 100 0 0", "player 2 0 0 10", "enemy 5 Flowerman 5 0 0", "ai on");
        host.Receive(1, "Voice", Voice(1, 16000));
        Assert.Single(host.Played);
        var line = Assert.Single(host.Sent("Clip"));
        // Player 1 at x 100 is far from the enemy at x 5, and only player 2 is near it, so only
        // client 2 gets the line.
        Assert.Equal([2UL], line.Targets);
        var recent = Assert.Single(host.Manager.RecentMimics(60f));
        Assert.Equal((1UL, "Flowerman #5"), (recent.Owner, recent.Enemy.name));

        host.World.Run(20f);
        Assert.Empty(host.Sent("Remove"));
        // Nothing is withdrawn within 20 s, but a Remove naming owner 1 and the line's id follows
        // within the next second.
        host.World.Run(1f);
        var remove = new FastBufferReader(Assert.Single(host.Sent("Remove")).Bytes, Allocator.None);
        remove.ReadValueSafe(out ulong owner);
        remove.ReadValueSafe(out uint id);
        Assert.Equal((1UL, Peer.Header(line).Id), (owner, id));
    }
}
