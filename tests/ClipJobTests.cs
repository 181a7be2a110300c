/*
 * Checks how recorded mimic clips travel and get used. A client records a take while the record
 * key is held, saves it and sends it to the host as Clip chunks. The host relays clips to other
 * clients, caps and withdraws them with Remove, and sends Play so an enemy near a listener speaks
 * a far player's clip. Each Peer runs offline and is fed messages, world commands and keys, then
 * inspected through Sent, Played, Screen and its clip folder.
 */
using System.IO;
using System.Linq;
using System.Threading;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace LethalMimics.Tests;

public class ClipJobTests
{
    private const string RecordKey = "<Keyboard>/j";

    /// <summary>
    /// A Remove payload is the owner, then the clip id. Clearing or leaving sends uint.MaxValue,
    /// meaning all of that owner's clips.
    /// </summary>
    private static (ulong Owner, uint Id) Removed(SentMessage m)
    {
        var r = new FastBufferReader(m.Bytes, Allocator.None);
        r.ReadValueSafe(out ulong owner);
        r.ReadValueSafe(out uint id);
        return (owner, id);
    }

    /// <summary>
    /// Builds a Play payload in this field order: enemy id, owner, clip id, two floats of 1, start
    /// 0 and length 12000.
    /// </summary>
    private static byte[] Play(ulong enemy, ulong owner, uint clip) => Peer.Bytes(w =>
    {
        float one = 1f;
        int start = 0, length = 12000;
        w.WriteValueSafe(in enemy);
        w.WriteValueSafe(in owner);
        w.WriteValueSafe(in clip);
        w.WriteValueSafe(in one);
        w.WriteValueSafe(in one);
        w.WriteValueSafe(in start);
        w.WriteValueSafe(in length);
    });

    /// <summary>Client 1 records a 2 s stereo 44.1 kHz take; returns what it sent.</summary>
    private static SentMessage[] RecordOnClient()
    {
        using var client = new Peer(1);
        client.Mic(44100, 2, 2f, 0.4f);
        client.Key(RecordKey, true);
        Assert.True(client.World.Comms.IsMuted);
        Assert.Contains("Recording mimic clip", client.Screen);
        client.World.Run(2.4f);
        client.Key(RecordKey, false);
        Assert.False(client.World.Comms.IsMuted);
        Assert.Single(Directory.GetFiles(client.ClipDir, "*.lamc"));
        Assert.Contains("Mimic clip recorded (1/15).", client.Screen);
        return client.Sent("Clip").ToArray();
    }

    [Fact]
    public void ARecordedClipGoesToTheHostWhichPassesItOn()
    {
        var chunks = RecordOnClient();
        Assert.All(chunks, c => Assert.Equal([0UL], c.Targets));
        var header = Peer.Header(chunks[0]);
        Assert.Equal((1UL, 1u, 16000), (header.Owner, header.Id, header.Rate));
        // 2 s at 16000 Hz at one byte per sample is 32000, which is in range. The 1 s take below,
        // checked at 15000–17000, implies the same rate.
        Assert.InRange(header.Total, 30000, 36000);

        using var host = new Peer(0, others: [1, 2]);
        foreach (var chunk in chunks) host.Receive(1, "Clip", chunk.Bytes);
        Assert.Equal(chunks.Length, host.Sent("Clip").Count);
        // The host relays a client's chunks to every other client, never back to the sender. Its
        // own clip goes to all clients.
        Assert.All(host.Sent("Clip"), c => Assert.Equal([2UL], c.Targets));
        host.Manager.SubmitLocalClip(8000, new byte[8000], null);
        Assert.Equal([1UL, 2UL], host.Sent("Clip").Last().Targets);
    }

    [Fact]
    public void ASilentTakeIsDiscardedAndALongTakeStopsByItself()
    {
        using var client = new Peer(1, "[Recording]\nMaxClipSeconds = 1\n");
        // A take this quiet is discarded, and nothing is sent.
        client.Mic(48000, 1, 1f, 0.001f);
        client.Key(RecordKey, true);
        client.World.Run(1.2f);
        Assert.Contains("discarded", client.Screen);
        Assert.Empty(client.Sent("Clip"));
        client.Key(RecordKey, false);

        client.Mic(48000, 1, 3f, 0.4f);
        client.Key(RecordKey, true);
        // MaxClipSeconds = 1 ends the take with the key still held. The mic is unmuted and the
        // clip totals about 16000 bytes.
        client.World.Run(1.5f);
        Assert.False(client.World.Comms.IsMuted);
        Assert.InRange(Peer.Header(Assert.Single(client.Sent("Clip"))).Total, 15000, 17000);
        client.Key(RecordKey, false);
    }

    [Fact]
    public void TheHostCapsClipsPerPlayerEverywhere()
    {
        using var host = new Peer(0, "[Mimics (host only)]\nMaxClipsPerPlayer = 2\n", others: [1, 2]);
        for (uint id = 1; id <= 3; id++) host.Receive(1, "Clip", Peer.Clip(1, id));
        // With MaxClipsPerPlayer = 2 the third clip evicts id 1. The Remove goes to both clients,
        // the owner included.
        var remove = Assert.Single(host.Sent("Remove"));
        Assert.Equal([1UL, 2UL], remove.Targets);
        Assert.Equal((1UL, 1u), Removed(remove));
    }

    [Fact]
    public void PastMaxSavedClipsTheOldestOwnClipIsDeletedAndWithdrawn()
    {
        using var client = new Peer(1, "[Recording]\nMaxSavedClips = 2\n");
        var paths = Enumerable.Range(0, 3).Select(_ =>
        {
            // Spaces the saves apart in time, because the test expects paths[0] to be the oldest.
            Thread.Sleep(5);
            return ClipPersistence.Save(8000, new byte[100]);
        }).ToList();
        foreach (var path in paths) client.Manager.SubmitLocalClip(8000, new byte[100], path);
        Assert.False(File.Exists(paths[0]));
        Assert.True(File.Exists(paths[2]));
        var remove = Assert.Single(client.Sent("Remove"));
        // A client withdraws its own clip by sending Remove to the host.
        Assert.Equal([0UL], remove.Targets);
        Assert.Equal((1UL, 1u), Removed(remove));
    }

    [Fact]
    public void AJoiningClientUploadsItsSavedClipsAndReceivesTheLobbysClips()
    {
        string dir;
        using (var first = new Peer(1, "[Recording]\nMaxSavedClips = 2\n"))
        {
            dir = first.Dir;
            for (var i = 0; i < 3; i++)
            {
                Thread.Sleep(5);
                // Writes three files straight to disk, one past the limit of two.
                ClipPersistence.Save(8000, new byte[100]);
            }
        }

        SentMessage sync;
        SentMessage[] uploads;
        using (var client = new Peer(1, dir: dir))
        {
            sync = Assert.Single(client.Sent("SyncRequest"));
            uploads = client.Sent("Clip").ToArray();
            // On joining, the client sends a SyncRequest, uploads only two saved clips and trims
            // its folder to two files.
            Assert.Equal(2, uploads.Length);
            Assert.Equal(2, Directory.GetFiles(client.ClipDir).Length);
        }

        using var host = new Peer(0, others: [1, 2]);
        host.Receive(2, "Clip", Peer.Clip(2, 1));
        host.Receive(1, "SyncRequest", sync.Bytes);
        // The host answers only the joiner, with its AiState and the clips already in the lobby,
        // here client 2's.
        Assert.Equal([1UL], Assert.Single(host.Sent("AiState")).Targets);
        Assert.Equal([1UL], host.Sent("Clip").Last().Targets);
        foreach (var upload in uploads) host.Receive(1, "Clip", upload.Bytes);
        Assert.Equal([2UL], host.Sent("Clip").Last().Targets);
    }

    [Fact]
    public void TheClearKeyDeletesOwnFilesAndWithdrawsEveryOwnClip()
    {
        SentMessage remove;
        using (var client = new Peer(1, "[Recording]\nClearClipsKey = <Keyboard>/f8\n"))
        {
            var path = ClipPersistence.Save(8000, new byte[100]);
            client.Manager.SubmitLocalClip(8000, new byte[100], path);
            client.Key("<Keyboard>/f8", true);
            client.Key("<Keyboard>/f8", false);
            Assert.False(File.Exists(path));
            Assert.Contains("Deleted all", client.Screen);
            remove = Assert.Single(client.Sent("Remove"));
            // Clearing deletes the saved file and sends one Remove covering every clip of owner 1.
            Assert.Equal((1UL, uint.MaxValue), Removed(remove));
        }

        using var host = new Peer(0, others: [1, 2]);
        host.Receive(1, "Clip", Peer.Clip(1, 1));
        host.Receive(1, "Remove", remove.Bytes);
        Assert.Equal([2UL], Assert.Single(host.Sent("Remove")).Targets);
        // The host now holds no clip of owner 1, so this sync sends no Clip beyond the one relayed
        // earlier.
        host.Receive(2, "SyncRequest", Peer.Sync(true));
        Assert.Single(host.Sent("Clip"));
    }

    [Fact]
    public void ALeavingClientsClipsVanishAndTheAiIsTold()
    {
        using var host = new Peer(0, ai: true, others: [1, 2]);
        host.World.Ai.OnSpeech(1, new float[160], 16000);
        host.Receive(1, "Clip", Peer.Clip(1, 1));
        host.World.Net.DisconnectClient(1);
        var remove = Assert.Single(host.Sent("Remove"));
        // On disconnect, the remaining client is told to drop all of client 1's clips, and the AI
        // forgets client 1.
        Assert.Equal([2UL], remove.Targets);
        Assert.Equal((1UL, uint.MaxValue), Removed(remove));
        Assert.Empty(host.World.Ai.OwnersWithLines());
    }

    [Fact]
    public void AnEnemyNearAListenerSpeaksAFarOwnersClipUntilTheShipPhase()
    {
        using var host = new Peer(0, Peer.Fast, others: [1, 2]);
        host.Do("player 0 0 0 0", "player 1 100 0 0", "player 2 0 0 10", "enemy 5 Flowerman 5 0 0", "enemy 6 Manticoil 0 0 5");
        host.Receive(1, "Clip", Peer.Clip(1, 1));
        // The owner, at x 100, is far away. Every line comes from the Flowerman, though the
        // Manticoil is at least as near the listeners.
        host.World.Run(4f);
        Assert.NotEmpty(host.Played);
        Assert.All(host.Played, s => Assert.Equal("Flowerman #5", s.transform.parent.parent.gameObject.name));
        Assert.All(host.Sent("Play"), m => Assert.Equal([2UL], m.Targets));
        // After the ship phase begins, no more lines play.
        host.Do("ship");
        var count = host.Played.Count;
        host.World.Run(8f);
        Assert.Equal(count, host.Played.Count);
    }

    [Fact]
    public void TheHostNeverPlaysItsOwnVoiceButTellsTheClients()
    {
        using var host = new Peer(0, Peer.Fast, others: [1]);
        host.Do("player 0 100 0 0", "player 1 0 0 0", "enemy 5 Flowerman 5 0 0");
        host.Manager.SubmitLocalClip(8000, AudioCodec.EncodeMuLaw(Enumerable.Repeat(0.3f, 12000).ToArray()), null);
        // The host owns the clip and stands far off while player 1 is near the enemy. The host
        // sends Play but never plays its own voice.
        host.World.Run(4f);
        Assert.NotEmpty(host.Sent("Play"));
        Assert.Empty(host.Played);
    }

    [Fact]
    public void OwnerChoiceFollowsDistanceFallbackDeathHearingAndBusy()
    {
        using var host = new Peer(0, Peer.Fast, others: [1]);
        host.Do("player 0 0 0 0", "player 1 10 0 0", "enemy 5 Flowerman 5 0 0");
        var listener = host.World.Round.allPlayerScripts[0];
        // Owner 1 at x 10 is near the listener, so no enemy qualifies unless the nearby-owner
        // fallback is on.
        Assert.Null(host.Manager.EnemyThatCouldBe(1, listener));
        Plugin.Cfg.AllowNearbyOwnerFallback.Value = true;
        Assert.NotNull(host.Manager.EnemyThatCouldBe(1, listener));
        Plugin.Cfg.AllowNearbyOwnerFallback.Value = false;
        host.Do("player 1 10 0 0 dead");
        // A dead owner qualifies while DeadOwnerWeight is above zero.
        Assert.NotNull(host.Manager.EnemyThatCouldBe(1, listener));
        Plugin.Cfg.DeadOwnerWeight.Value = 0f;
        Assert.Null(host.Manager.EnemyThatCouldBe(1, listener));
        host.Do("player 1 10 0 0 inside");
        // An owner marked inside makes the enemy qualify again.
        var enemy = host.Manager.EnemyThatCouldBe(1, listener);
        Assert.NotNull(enemy);
        host.Do("player 0 50 0 0");
        // At x 50 the listener is too far from the enemy at x 5.
        Assert.Null(host.Manager.EnemyThatCouldBe(1, listener));
        host.Do("player 0 0 0 0");
        host.Manager.MarkBusy(enemy, 100f);
        Assert.Null(host.Manager.EnemyThatCouldBe(1, listener));
    }

    [Fact]
    public void AListenersCooldownHoldsOtherEnemiesBackUntilTheShipResetsIt()
    {
        using var host = new Peer(0, Peer.Fast + "ListenerCooldown = 120\n", others: [1]);
        host.Do("player 0 0 0 0", "player 1 100 0 0", "enemy 5 Flowerman 5 0 0", "enemy 6 Flowerman 0 0 5");
        host.Receive(1, "Clip", Peer.Clip(1, 1));
        // ListenerCooldown = 120 lets one of the two nearby enemies speak within 10 s. The ship
        // and a new landing reset the cooldown.
        host.World.Run(10f);
        Assert.Single(host.Played);
        host.Do("ship");
        host.World.Run(1f);
        host.Do("land");
        host.World.Run(5f);
        Assert.Equal(2, host.Played.Count);
    }

    [Fact]
    public void AClientPlaysAtTheEnemysEyeInTheOwnersVoiceOnceTheClipArrives()
    {
        using var client = new Peer(2);
        client.Do("player 0 0 0 0", "player 1 100 0 0", "player 2 0 0 10", "enemy 5 Flowerman 5 0 0");
        client.Receive(0, "Play", Play(5, 1, 7));
        // The Play arrives before its clip, so nothing sounds until the clip does.
        Assert.Empty(client.Played);
        client.Receive(0, "Clip", Peer.Clip(1, 7));
        var source = Assert.Single(client.Played);
        Assert.Equal("Eye", source.transform.parent.gameObject.name);
        // The sound comes from the Eye child, 1.6 above the enemy at (5,0,0), through owner 1's
        // mixer group.
        Assert.Equal("(5.0, 1.6, 0.0)", source.transform.position.ToString());
        Assert.Equal(1f, source.spatialBlend);
        Assert.Equal("VoicePlayer1", source.outputAudioMixerGroup.name);
        Assert.Equal((AudioRolloffMode.Custom, 50f), (source.rolloffMode, source.maxDistance));
        Assert.Equal(2, source.GetCustomCurve(AudioSourceCurveType.CustomRolloff).keys.Length);
        client.World.Run(2f);
        Assert.Null(source.clip);

        client.Receive(0, "Play", Play(5, 1, 8));
        client.World.Run(8.5f);
        // A clip arriving 8.5 s after its Play is not played.
        client.Receive(0, "Clip", Peer.Clip(1, 8));
        Assert.Single(client.Played);
    }

    [Fact]
    public void MalformedChunksAreDroppedAndChunksInAnyOrderCompleteAClip()
    {
        using var host = new Peer(0, others: [1, 2]);
        var data = new byte[20000];
        // Claims to be the only chunk but carries 16384 of 20000 bytes, so the clip never
        // completes.
        host.Receive(1, "Clip", Peer.Chunk(1, 1, 8000, 20000, 0, 1, data[..16384]));
        // A clip at rate 100 is never relayed.
        host.Receive(1, "Clip", Peer.Chunk(1, 2, 100, 16000, 0, 1, new byte[16000]));
        host.Receive(1, "Clip", Peer.Chunk(1, 3, 8000, 20000, 1, 2, data[16384..]));
        Assert.Empty(host.Sent("Clip"));
        // Chunk 1 of clip 3 came first. Nothing is relayed until chunk 0 completes the clip, and
        // then both chunks go out.
        host.Receive(1, "Clip", Peer.Chunk(1, 3, 8000, 20000, 0, 2, data[..16384]));
        Assert.Equal(2, host.Sent("Clip").Count);
    }

    [Fact]
    public void AClientCannotClaimAnotherOwnerOrAGeneratedId()
    {
        using var host = new Peer(0, others: [1, 2]);
        host.Receive(1, "Clip", Peer.Clip(2, 5));
        var passed = Assert.Single(host.Sent("Clip"));
        // The host replaces the claimed owner 2 with the sender, 1.
        Assert.Equal(1UL, Peer.Header(passed).Owner);
        Assert.Equal([2UL], passed.Targets);
        // A client's id in the generated range is dropped.
        host.Receive(1, "Clip", Peer.Clip(1, 0x80000001));
        Assert.Single(host.Sent("Clip"));
    }

    [Fact]
    public void NoticesShowForTheirTimeTheDismissKeyHidesThemAndShowHudOffShowsNone()
    {
        using (var peer = new Peer(1))
        {
            VoiceRecorder.Notify("hello", 1f);
            peer.World.Frame();
            Assert.Equal("hello", peer.Screen);
            peer.World.Run(1.1f);
            Assert.Equal("", peer.Screen);
            VoiceRecorder.Notify("again", 10f);
            // Delete hides a notice before its 10 s are up.
            peer.Key("<Keyboard>/delete", true);
            peer.Key("<Keyboard>/delete", false);
            Assert.Equal("", peer.Screen);
        }

        using var hidden = new Peer(1, "[Recording]\nShowHud = false\n");
        VoiceRecorder.Notify("hello", 5f);
        hidden.Key(RecordKey, true);
        // With ShowHud = false, neither notices nor the recording prompt show.
        Assert.Equal("", hidden.Screen);
        hidden.Key(RecordKey, false);
    }
}
