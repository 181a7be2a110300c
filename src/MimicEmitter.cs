using GameNetcodeStuff;
using UnityEngine;

namespace LethalMimics;

/// <summary>
/// Spatial playback for enemy mimic clips. Built to match real player speech so it does not
/// stand out as artificial: it inherits the voice owner's mixer group and copies their
/// distance attenuation (so it is as far away as they sound, nothing fixed).
/// </summary>
internal sealed class MimicEmitter : MonoBehaviour
{
    private AudioSource? source;
    private AudioClip? current;

    public void Play(MimicClip clip, int start, int length, float pitch, float volume, PlayerControllerB? owner)
    {
        EnsureSource();
        // Each emitter plays one clip at a time, so the previous clip is stopped and its AudioClip
        // destroyed first.
        StopCurrent();

        // start and length must lie within the encoded bytes.
        var samples = AudioCodec.DecodeMuLaw(clip.Encoded, start, length);
        // A 10 ms fade, which is 160 samples at 16000 Hz.
        AudioCodec.ApplyFades(samples, clip.SampleRate / 100);

        // AudioClips created at runtime are not garbage collected, so StopCurrent and OnDestroy
        // must destroy them.
        current = AudioClip.Create("LethalMimicsClip", samples.Length, 1, clip.SampleRate, false);
        current.SetData(samples, 0);

        MatchOwnerVoice(owner);

        source!.clip = current;
        // Pitch also changes playback speed and duration.
        source.pitch = pitch;
        source.volume = volume;
        source.Play();
    }

    private void EnsureSource()
    {
        if (source != null)
        {
            return;
        }

        // The voice should seem to come from the creature itself, not its feet.
        var enemy = GetComponent<EnemyAI>();
        // Falls back to this object when there is no EnemyAI or it has no eye.
        var origin = enemy != null && enemy.eye != null ? enemy.eye : transform;

        var go = new GameObject("LethalMimicsVoice");
        // With worldPositionStays false, the voice sits exactly at the origin point.
        go.transform.SetParent(origin, false);
        source = go.AddComponent<AudioSource>();
        source.playOnAwake = false;
        source.loop = false;
        source.spatialBlend = 1f;
        // Doppler is off so a moving enemy does not bend the pitch away from a real voice.
        source.dopplerLevel = 0f;
        // MatchOwnerVoice sets these fixed values again before each clip; they only stay in effect
        // when it has no owner or voice source to copy.
        source.rolloffMode = AudioRolloffMode.Linear;
        source.minDistance = 2f;
        source.maxDistance = 45f;

        var lp = go.AddComponent<AudioLowPassFilter>();
        lp.cutoffFrequency = 20000f;

        go.AddComponent<OccludeAudio>();
    }

    /// <summary>
    /// The clip inherits the owner's mixer group so it passes through the same mixer as their
    /// real voice, and copies their attenuation curve for matching distance falloff.
    /// </summary>
    private void MatchOwnerVoice(PlayerControllerB? owner)
    {
        // Back to the defaults first, so nothing of an earlier clip's owner carries over.
        source!.outputAudioMixerGroup = null;
        source.rolloffMode = AudioRolloffMode.Linear;
        source.minDistance = 2f;
        source.maxDistance = 45f;

        if (owner == null)
        {
            return;
        }

        var sound = SoundManager.Instance;
        // Client ids are bounds-checked before indexing the mixer array.
        if (sound != null && sound.playerVoiceMixers != null &&
            owner.playerClientId < (ulong)sound.playerVoiceMixers.Length)
        {
            source!.outputAudioMixerGroup = sound.playerVoiceMixers[owner.playerClientId];
        }

        var voice = owner.currentVoiceChatAudioSource;
        if (voice == null)
        {
            return;
        }

        source!.rolloffMode = voice.rolloffMode;
        source.minDistance = voice.minDistance;
        source.maxDistance = voice.maxDistance;
        // The curve is copied only when the owner's voice actually uses one.
        if (voice.rolloffMode == AudioRolloffMode.Custom)
        {
            source.SetCustomCurve(AudioSourceCurveType.CustomRolloff,
                voice.GetCustomCurve(AudioSourceCurveType.CustomRolloff));
        }
    }

    private void Update()
    {
        // Releases the clip as soon as playback ends instead of waiting for the next Play.
        if (current != null && source != null && !source.isPlaying)
        {
            StopCurrent();
        }
    }

    private void StopCurrent()
    {
        if (source != null)
        {
            source.Stop();
            source.clip = null;
        }

        if (current != null)
        {
            Destroy(current);
            current = null;
        }
    }

    private void OnDestroy()
    {
        // Covers an emitter destroyed while a clip is still loaded.
        if (current != null)
        {
            Destroy(current);
        }
    }
}
