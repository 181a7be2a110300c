/*
 * Tests for the audio codec helpers, saved-clip persistence, the in-memory clip store and the
 * excluded-enemy setting, using fixed inputs whose expected outputs are worked out by hand. The
 * codec tests call static AudioCodec methods directly, while the persistence and setting tests
 * first build a Peer so that files and config live in a throwaway folder.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace LethalMimics.Tests;

public class CodecAndStoreTests
{
    [Fact]
    public void MuLawRoundTripStaysWithinOneStep()
    {
        // 201 samples from -1 to 1 in steps of 0.01, so every part of the mu-law curve is covered.
        var samples = Enumerable.Range(-100, 201).Select(i => i / 100f).ToArray();
        var decoded = AudioCodec.DecodeMuLaw(AudioCodec.EncodeMuLaw(samples), 0, samples.Length);
        for (var i = 0; i < samples.Length; i++)
            Assert.InRange(decoded[i] - samples[i], -0.04f, 0.04f); // the widest mu-law step is 1/32
        // An input of 5 lies far outside -1..1, and the test expects it to come back as 1 to one
        // decimal place.
        Assert.Equal(1f, AudioCodec.DecodeMuLaw(AudioCodec.EncodeMuLaw([5f]), 0, 1)[0], 1);
    }

    [Fact]
    public void DownmixAndResampleGiveTheExpectedLengths()
    {
        // Five samples over two channels make two whole frames: (1+0)/2 = 0.5 and (0+0)/2 = 0, and
        // the lone trailing sample is left out.
        Assert.Equal([0.5f, 0f], AudioCodec.Downmix([1f, 0f, 0f, 0f, 1f], 2));
        Assert.Equal(16000, AudioCodec.Resample(new float[48000], 48000, 16000).Length);
        // One second at 44.1 kHz must give exactly one second at 16 kHz, even though the ratio is
        // not a whole number.
        Assert.Equal(16000, AudioCodec.Resample(new float[44100], 44100, 16000).Length);
        var up = AudioCodec.Resample([0f, 1f], 8000, 16000);
        // Doubling the rate puts the midpoint 0.5 between 0 and 1, and the final output sample
        // repeats the last input.
        Assert.Equal([0f, 0.5f, 1f, 1f], up);
    }

    [Fact]
    public void TrimSilenceKeepsSpeechWithPaddingAndDropsAllSilence()
    {
        var s = new float[16000];
        // 1600 samples (0.1 s at 16 kHz) of constant level sit in the middle of one second of
        // silence.
        for (var i = 8000; i < 9600; i++) s[i] = 0.5f;
        var trimmed = AudioCodec.TrimSilence(s, 16000);
        // The expected length is the speech plus 1920 samples of padding on each side.
        Assert.Equal(1600 + (2 * 1920), trimmed.Length);
        Assert.Empty(AudioCodec.TrimSilence(new float[16000], 16000));
    }

    [Fact]
    public void NormalizeReachesThePeakButCapsTheGain()
    {
        float[] loud = [0.45f, -0.3f];
        AudioCodec.Normalize(loud);
        Assert.Equal(0.9f, loud[0], 4);
        float[] faint = [0.1f];
        AudioCodec.Normalize(faint);
        // A peak of 0.1 would need a gain of 9 to reach 0.9, but the test expects only 0.4, so the
        // gain stops at 4.
        Assert.Equal(0.4f, faint[0], 4);
    }

    [Fact]
    public void SavedClipsLoadBackPruneTheOldestAndSkipABadHeader()
    {
        using var peer = new Peer(0);
        var paths = Enumerable.Range(1, 3).Select(i =>
        {
            var p = ClipPersistence.Save(16000, [(byte)i, 2, 3]);
            // The pause gives each saved file a distinct time, so their order by age is fixed.
            System.Threading.Thread.Sleep(5);
            return p;
        }).ToList();
        // A hand-made file with a name that sorts after the three saved clips, which the test
        // expects LoadAll to skip.
        File.WriteAllBytes(Path.Combine(peer.ClipDir, "99999999_999999_999.lamc"), [1, 2, 3, 4, 0x80, 0x3E, 0, 0, 5, 0, 0, 0]);

        // With four files and a limit of three, the oldest real clip is removed from disk.
        var loaded = ClipPersistence.LoadAll(3);
        Assert.False(File.Exists(paths[0]));
        Assert.Equal(paths.Skip(1), loaded.Select(c => c.Path));
        // Each saved payload starts with its index, so the first loaded clip is the second one
        // saved.
        Assert.Equal(new byte[] { 2, 2, 3 }, loaded[0].Encoded);
        Assert.Equal(16000, loaded[0].SampleRate);
    }

    [Fact]
    public void ClipStoreCapDropsTheOldestAndIgnoresARepeatedId()
    {
        var store = new ClipStore();
        store.Add(new MimicClip(1, 1, 8000, [1]), 2);
        store.Add(new MimicClip(1, 2, 8000, [1]), 2);
        Assert.Empty(store.Add(new MimicClip(1, 2, 8000, [9]), 2));
        // A third distinct Id goes over the limit of two, so the oldest clip, Id 1, is returned as
        // dropped.
        var dropped = store.Add(new MimicClip(1, 3, 8000, [1]), 2);
        Assert.Equal(1u, Assert.Single(dropped).Id);
        Assert.Equal([2u, 3u], store.ClipsOf(1).Select(c => c.Id));
    }

    [Fact]
    public void ExcludedNamesAreTrimmedAndMatchedWithoutCase()
    {
        using var peer = new Peer(0);
        // Spaces around names and an empty entry between commas must not count as names.
        Plugin.Cfg.ExcludedEnemies.Value = " bees ,, Manticoil";
        Assert.True(Plugin.Cfg.IsExcluded("BEES"));
        Assert.True(Plugin.Cfg.IsExcluded("Manticoil "));
        Assert.False(Plugin.Cfg.IsExcluded("Flowerman"));
        Assert.False(Plugin.Cfg.IsExcluded(null));
    }
}
