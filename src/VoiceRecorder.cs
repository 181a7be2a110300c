/*
 * Takes voice chat microphone samples into one of two buffers: a mimic clip while the record key
 * is held, or an utterance while voice activation reports speech. Update attaches to
 * StartOfRound's DissonanceComms. It starts a clip by clearing the buffer and muting voice chat,
 * and it calls Finish when the key is released or the length limit is reached. Finish turns the
 * clip into mono at the transmit rate, trims, normalizes and mu-law encodes it, then hands it to
 * MimicManager. VoiceActivationStop hands each utterance over as mono floats. One lock on the clip
 * list guards both buffers and the flags that choose between them.
 */
using System;
using System.Collections.Generic;
using Dissonance;
using Dissonance.Audio.Capture;
using Dissonance.VAD;
using NAudio.Wave;
using UnityEngine;
using UnityEngine.InputSystem;

namespace LethalMimics;

/// <summary>
/// Records the local player's mimic clips from the voice chat microphone while RecordKey is held, passes
/// their voice chat utterances on towards the host's AI, and draws the recording indicator and notices.
/// </summary>
internal sealed class VoiceRecorder : MonoBehaviour, IMicrophoneSubscriber, IVoiceActivationListener
{
    /// <summary>
    /// Shared by every instance; Notify can be called from anywhere, and OnGUI shows the text until
    /// noticeUntil.
    /// </summary>
    private static string? notice;
    private static float noticeUntil;

    private readonly List<float> clip = [];
    /// <summary>
    /// Is filled only while speaking is set and no clip is being recorded.
    /// </summary>
    private readonly List<float> utterance = [];
    private InputAction? recordAction;
    private InputAction? clearAction;
    private InputAction? dismissAction;
    private DissonanceComms? comms;
    private WaveFormat? format;
    private bool recording;
    private bool wasMuted;
    /// <summary>
    /// Is set after every finished clip, including one cut off at MaxClipSeconds, so holding the
    /// key does not start the next clip at once.
    /// </summary>
    private bool waitForRelease;
    private bool speaking;

    private static MimicConfig Cfg => Plugin.Cfg;

    /// <summary>
    /// Counts interleaved samples, so 96000 floats of stereo at 48000 Hz give 1 s. It is 0 until
    /// the first microphone callback supplies a format.
    /// </summary>
    private float RecordedSeconds => format == null ? 0f : clip.Count / (float)(format.Channels * format.SampleRate);

    /// <summary>Shows one notice for that many seconds, replacing the one before.</summary>
    public static void Notify(string text, float seconds)
    {
        notice = text;
        noticeUntil = Time.time + seconds;
    }

    private void Awake()
    {
        recordAction = Bind(Cfg.RecordKey.Value);
        clearAction = Bind(Cfg.ClearClipsKey.Value);
        dismissAction = Bind(Cfg.DismissNoticeKey.Value);
    }

    /// <summary>An empty path means no key.</summary>
    private static InputAction? Bind(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        var action = new InputAction(binding: path);
        action.Enable();
        return action;
    }

    private void Update()
    {
        AttachToVoiceChat();
        var manager = MimicManager.Instance;
        var held = recordAction != null && recordAction.IsPressed();
        if (!held) waitForRelease = false;

        // Stops when the key is released or the clip reaches MaxClipSeconds, whichever comes
        // first.
        if (recording && (!held || RecordedSeconds >= Cfg.MaxClipSeconds.Value))
        {
            Finish();
        }
        else if (!recording && held && !waitForRelease && comms != null && manager != null)
        {
            // Voice chat is muted while recording; its earlier state comes back after.
            lock (clip)
            {
                clip.Clear();
                recording = true;
            }

            wasMuted = comms.IsMuted;
            comms.IsMuted = true;
        }

        if (clearAction != null && clearAction.WasPressedThisFrame() && manager != null)
        {
            manager.ClearLocalClips();
            Notify("Deleted all of your mimic clips.", 4f);
        }

        if (dismissAction != null && dismissAction.WasPressedThisFrame()) notice = null;
    }

    private void AttachToVoiceChat()
    {
        var current = StartOfRound.Instance != null ? StartOfRound.Instance.voiceChatModule : null;
        // Subscribes only when the voice chat module changes, for example when a new round object
        // brings a new one.
        if (current == comms) return;
        comms = current;
        if (comms == null) return;
        comms.SubscribeToRecordedAudio(this);
        comms.SubcribeToVoiceActivation(this);
    }

    private void Finish()
    {
        float[] raw;
        lock (clip)
        {
            recording = false;
            raw = clip.ToArray();
            clip.Clear();
        }

        waitForRelease = true;
        // Voice chat gets its earlier mute state back before any check, so a discarded clip also
        // unmutes it.
        if (comms != null) comms.IsMuted = wasMuted;
        var manager = MimicManager.Instance;
        // Without a manager or a microphone format yet, the recorded samples are dropped with no
        // notice.
        if (manager == null || format == null) return;

        var rate = Cfg.TransmitSampleRate.Value;
        var samples = ToMono(raw, rate);
        if (Cfg.TrimSilence.Value) samples = AudioCodec.TrimSilence(samples, rate);
        // The length test counts samples at the transmit rate. With MinClipSeconds at 0.5 and a
        // rate of 16000, fewer than 8000 samples after trimming are discarded.
        if (samples.Length < Cfg.MinClipSeconds.Value * rate)
        {
            Notify("Clip too short or silent - discarded.", 4f);
            return;
        }

        AudioCodec.Normalize(samples);
        var encoded = AudioCodec.EncodeMuLaw(samples);
        // The clip is saved to disk only when SaveClips is on, and the path, or null, goes to the
        // manager with it.
        var path = Cfg.SaveClips.Value ? ClipPersistence.Save(rate, encoded) : null;
        manager.SubmitLocalClip(rate, encoded, path);
        Notify($"Mimic clip recorded ({manager.OwnClipCount}/{Cfg.MaxSavedClips.Value}).", 4f);
    }

    public void ReceiveMicrophoneData(ArraySegment<float> buffer, WaveFormat format)
    {
        lock (clip)
        {
            // Keeps the format of the latest callback, which ToMono uses to downmix and resample.
            this.format = format;
            // Recording wins over speaking, so while a clip is recorded no samples go to the
            // utterance.
            if (recording) clip.AddRange(buffer);
            else if (speaking) utterance.AddRange(buffer);
        }
    }

    public void Reset()
    {
        lock (clip)
        {
            clip.Clear();
            utterance.Clear();
        }
    }

    public void VoiceActivationStart()
    {
        lock (clip)
        {
            utterance.Clear();
            speaking = true;
        }
    }

    /// <summary>One utterance ends: it goes at StreamSampleRate to the manager, which checks consent and AI state.</summary>
    public void VoiceActivationStop()
    {
        float[] raw;
        lock (clip)
        {
            speaking = false;
            raw = utterance.ToArray();
            utterance.Clear();
        }

        var manager = MimicManager.Instance;
        // An utterance with no samples, or one that ends before any format is known, is not
        // submitted.
        if (manager == null || format == null || raw.Length == 0) return;
        var rate = Cfg.AiStreamSampleRate.Value;
        manager.SubmitUtterance(ToMono(raw, rate), rate);
    }

    /// <summary>Microphone samples in its own format, as mono at <paramref name="rate"/>.</summary>
    private float[] ToMono(float[] raw, int rate) => AudioCodec.Resample(AudioCodec.Downmix(raw, format!.Channels), format.SampleRate, rate);

    private void OnGUI()
    {
        if (!Cfg.ShowHud.Value) return;
        if (recording) GUI.Label(new Rect(20, 20, 400, 30), "Recording mimic clip... release to finish");
        // The notice stays on screen until Time.time passes noticeUntil or the dismiss key clears
        // it.
        if (notice != null && Time.time < noticeUntil) GUI.Label(new Rect(20, 60, 700, 80), notice);
    }
}
