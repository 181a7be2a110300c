using System.Collections.Generic;

namespace LethalMimics;

/// <summary>One recorded voice sample, stored as mu-law bytes at <see cref="SampleRate"/>.</summary>
internal sealed class MimicClip(ulong owner, uint id, int sampleRate, byte[] encoded)
{
    public readonly ulong Owner = owner;
    public readonly uint Id = id;
    public readonly int SampleRate = sampleRate;
    public readonly byte[] Encoded = encoded;

    /// <summary>
    /// Mu-law uses one byte per sample, so the byte and sample counts are equal.
    /// </summary>
    public int SampleCount => Encoded.Length;
    /// <summary>
    /// 16000 bytes at 16000 Hz is 1 second.
    /// </summary>
    public float Duration => (float)Encoded.Length / SampleRate;
}

/// <summary>
/// Clips are kept per player so each player's voices can be looked up, capped and removed
/// independently.
/// </summary>
internal sealed class ClipStore
{
    /// <summary>
    /// Each list is kept in insertion order, so index 0 is always that owner's oldest clip.
    /// </summary>
    private readonly Dictionary<ulong, List<MimicClip>> byOwner = [];

    public int Count
    {
        get
        {
            var total = 0;
            foreach (var list in byOwner.Values)
            {
                total += list.Count;
            }

            return total;
        }
    }

    /// <summary>
    /// Remove can leave an empty list behind, so owners with no clips are skipped here.
    /// </summary>
    public IEnumerable<ulong> Owners
    {
        get
        {
            foreach (var kv in byOwner)
            {
                if (kv.Value.Count > 0)
                {
                    yield return kv.Key;
                }
            }
        }
    }

    public IEnumerable<MimicClip> All
    {
        get
        {
            foreach (var list in byOwner.Values)
            {
                foreach (var c in list)
                {
                    yield return c;
                }
            }
        }
    }

    /// <summary>
    /// Returns the live internal list, not a copy, so later Add or Remove calls show through it.
    /// </summary>
    public IReadOnlyList<MimicClip> ClipsOf(ulong owner) =>
        byOwner.TryGetValue(owner, out var list) ? list : [];

    public MimicClip? Get(ulong owner, uint id)
    {
        if (!byOwner.TryGetValue(owner, out var list))
        {
            return null;
        }

        foreach (var c in list)
        {
            if (c.Id == id)
            {
                return c;
            }
        }

        return null;
    }

    /// <summary>
    /// Adds a clip and drops that player's oldest clips once the cap is exceeded.
    /// Idempotent per (owner, id) so a client that already has its own clip ignores the echo.
    /// Returns any clips dropped.
    /// </summary>
    public List<MimicClip> Add(MimicClip clip, int maxPerOwner = int.MaxValue)
    {
        var dropped = new List<MimicClip>();
        if (!byOwner.TryGetValue(clip.Owner, out var list))
        {
            list = [];
            byOwner[clip.Owner] = list;
        }

        // Checked before adding, so a duplicate neither changes order nor evicts anything.
        if (list.Exists(c => c.Id == clip.Id))
        {
            return dropped;
        }

        list.Add(clip);
        // With a cap of 15, the 16th clip evicts the first. A cap below 1 drops the new clip as
        // well.
        while (list.Count > maxPerOwner)
        {
            dropped.Add(list[0]);
            list.RemoveAt(0);
        }

        return dropped;
    }

    public void Remove(ulong owner, uint id)
    {
        if (byOwner.TryGetValue(owner, out var list))
        {
            list.RemoveAll(c => c.Id == id);
        }
    }

    /// <summary>
    /// Removes the owner's entry entirely, so they also vanish from Owners.
    /// </summary>
    public void RemoveAll(ulong owner) => byOwner.Remove(owner);
}
