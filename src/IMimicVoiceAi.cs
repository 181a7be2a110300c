using System.Collections.Generic;

namespace LethalMimics;

/// <summary>
/// A voice AI running on the host: it hears consenting players and supplies generated lines in their
/// voices. Samples are mono floats at the given rate.
/// </summary>
public interface IMimicVoiceAi
{
    /// <summary>Whether the model is running now.</summary>
    bool Active { get; }

    /// <summary>Chance that an owner's generated line is used when they also have recordings.</summary>
    float LineChance { get; }

    /// <summary>One voice chat utterance of a consenting player.</summary>
    void OnSpeech(ulong owner, float[] samples, int sampleRate);

    /// <summary>A recorded clip of a consenting player.</summary>
    void OnRecordedClip(ulong owner, float[] samples, int sampleRate);

    void OnPlayerLeft(ulong owner);

    /// <summary>Owners that have a generated line ready.</summary>
    IEnumerable<ulong> OwnersWithLines();

    bool TryTakeLine(ulong owner, out float[] samples, out int sampleRate);
}
