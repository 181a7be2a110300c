/*
 * Checks that a peer writes a default config with descriptions, reads edited values back within
 * limits on restart, and keeps exactly one MimicManager for as long as a networking session runs.
 */
using System.IO;
using Xunit;

namespace LethalMimics.Tests;

public class StartTests
{
    [Fact]
    public void ConfigIsWrittenWithDescriptionsAndEditedValuesAreReadBackClamped()
    {
        string dir;
        // The first peer only writes the default config, then is disposed so the second can reuse
        // its folder.
        using (var first = new Peer(0))
        {
            dir = first.Dir;
        }

        var text = File.ReadAllText(Path.Combine(dir, "test.cfg"));
        Assert.Contains("[Mimics (host only)]", text);
        Assert.Contains("## Minimum seconds between mimics from the same enemy.", text);
        Assert.Contains("MinInterval = 25", text);
        File.WriteAllText(Path.Combine(dir, "test.cfg"), text.Replace("MinInterval = 25", "MinInterval = 40")
            .Replace("MaxClipSeconds = 8", "MaxClipSeconds = 99").Replace("TransmitSampleRate = 16000", "TransmitSampleRate = 12345"));

        using var second = new Peer(0, dir: dir);
        Assert.Equal(40f, Plugin.Cfg.MinInterval.Value);
        // 99 comes back as 20 and 12345 comes back as 8000, so out-of-range or unlisted values are
        // replaced rather than kept.
        Assert.Equal(20f, Plugin.Cfg.MaxClipSeconds.Value);
        Assert.Equal(8000, Plugin.Cfg.TransmitSampleRate.Value);
    }

    [Fact]
    public void OneManagerRunsWhileASessionRunsAndGoesWithIt()
    {
        using var peer = new Peer(0, others: [1]);
        var first = peer.Manager;
        Assert.NotNull(first);
        peer.World.Frame();
        Assert.Same(first, peer.Manager);
        peer.Receive(1, "SyncRequest", Peer.Sync(true));
        // The manager answers a sync request with one AiState message.
        Assert.Single(peer.Sent("AiState"));

        peer.World.Net.Shutdown();
        peer.World.Frame();
        Assert.Null(MimicManager.Instance);
        peer.Receive(1, "SyncRequest", Peer.Sync(true));
        // With the session stopped, the manager is gone and a new request gets no reply, so the
        // count stays at one.
        Assert.Single(peer.Sent("AiState"));

        peer.World.Net.StartOffline(0, 1);
        peer.World.Frame();
        Assert.NotNull(peer.Manager);
        // Starting again creates a new manager instead of bringing back the old one.
        Assert.NotSame(first, peer.Manager);
    }
}
