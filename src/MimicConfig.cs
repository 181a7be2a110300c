/*
 * Declares every user setting of the mod and binds each one to the BepInEx config file in a single
 * constructor. The settings fall into three sections: recording, host-side mimic generation and AI
 * voice sharing. Each entry's Value is what other code reads at runtime. The class also supplies
 * the local data folder path. It checks enemy names against the excluded list, whose
 * comma-separated string is parsed again only when its text changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;

namespace LethalMimics;

/// <summary>
/// Host owns the generation settings; clients only own their own recording key,
/// retention, and clip cap. Recording keys are Unity Input System binding paths,
/// e.g. <c>&lt;Keyboard&gt;/j</c>.
/// </summary>
internal sealed class MimicConfig
{
    /// <summary>
    /// Recording keys are plain strings with no validation here, so any text stored in the file is
    /// accepted as-is.
    /// </summary>
    public readonly ConfigEntry<string> RecordKey;
    public readonly ConfigEntry<string> ClearClipsKey;
    public readonly ConfigEntry<float> MaxClipSeconds;
    public readonly ConfigEntry<float> MinClipSeconds;
    public readonly ConfigEntry<int> TransmitSampleRate;
    public readonly ConfigEntry<bool> TrimSilence;
    public readonly ConfigEntry<bool> SaveClips;
    public readonly ConfigEntry<int> MaxSavedClips;
    public readonly ConfigEntry<bool> ShowHud;
    public readonly ConfigEntry<string> DismissNoticeKey;

    /// <summary>
    /// Fields from here down to ExcludedEnemies are bound under the "Mimics (host only)" section.
    /// </summary>
    public readonly ConfigEntry<bool> MimicsEnabled;
    public readonly ConfigEntry<int> MaxClipsPerPlayer;
    public readonly ConfigEntry<float> MinInterval;
    public readonly ConfigEntry<float> MaxInterval;
    public readonly ConfigEntry<float> ListenerCooldown;
    public readonly ConfigEntry<float> MinMimicShare;
    public readonly ConfigEntry<float> MimicChance;
    public readonly ConfigEntry<float> HearingRange;
    public readonly ConfigEntry<float> MinOwnerDistance;
    public readonly ConfigEntry<bool> AllowNearbyOwnerFallback;
    public readonly ConfigEntry<float> DeadOwnerWeight;
    public readonly ConfigEntry<float> PitchVariation;
    public readonly ConfigEntry<float> MinVolume;
    public readonly ConfigEntry<float> FragmentChance;
    public readonly ConfigEntry<float> RepeatChance;
    public readonly ConfigEntry<string> ExcludedEnemies;

    /// <summary>
    /// Bound under the "AI Voice Sharing" section.
    /// </summary>
    public readonly ConfigEntry<bool> ShareVoiceWithHostAi;
    public readonly ConfigEntry<int> AiStreamSampleRate;

    /// <summary>
    /// Each Bind registers a section/key pair with a default value. If the file already holds that
    /// key, the stored value wins. Changing a section or key string therefore leaves users' old
    /// values unread, and the default is used instead.
    /// </summary>
    public MimicConfig(ConfigFile cfg)
    {
        RecordKey = cfg.Bind("Recording", "RecordKey", "<Keyboard>/j",
            "Hold to record a mimic clip, release to finish. Unity Input System path, e.g. "
          + "<Keyboard>/j, <Keyboard>/h, <Mouse>/middleButton. Your normal voice chat is muted while held.");
        // The default is an empty string rather than a key path.
        ClearClipsKey = cfg.Bind("Recording", "ClearClipsKey", "",
            "Optional key that deletes all of your recorded clips (local saves and everyone's copies). "
          + "Empty = disabled. Example: <Keyboard>/f8");
        // AcceptableValueRange lets BepInEx keep the value within 1 to 20 seconds.
        MaxClipSeconds = cfg.Bind("Recording", "MaxClipSeconds", 8f,
            new ConfigDescription("Recording stops automatically after this many seconds.",
                new AcceptableValueRange<float>(1f, 20f)));
        MinClipSeconds = cfg.Bind("Recording", "MinClipSeconds", 0.5f,
            new ConfigDescription("Clips shorter than this (after trimming silence) are discarded.",
                new AcceptableValueRange<float>(0.1f, 5f)));
        // Limited by BepInEx to the five listed rates rather than a range.
        TransmitSampleRate = cfg.Bind("Recording", "TransmitSampleRate", 16000,
            new ConfigDescription("Sample rate clips are sent at. Higher = better quality, more bandwidth.",
                new AcceptableValueList<int>(8000, 11025, 16000, 22050, 24000)));
        TrimSilence = cfg.Bind("Recording", "TrimSilence", true,
            "Trim silence from the start and end of recordings.");
        SaveClips = cfg.Bind("Recording", "SaveClips", true,
            "Save your clips to disk and re-upload them automatically when you join a lobby. "
          + "They are kept in %LOCALAPPDATA%/LethalMimics/clips, outside the mod profile, so exporting or sharing "
          + "a profile never includes your voice.");
        // Kept between 1 and 100 saved clips.
        MaxSavedClips = cfg.Bind("Recording", "MaxSavedClips", 15,
            new ConfigDescription("How many of your own clips to keep. Oldest are dropped first.",
                new AcceptableValueRange<int>(1, 100)));
        ShowHud = cfg.Bind("Recording", "ShowHud", true,
            "Show a recording indicator and short notices on screen.");
        DismissNoticeKey = cfg.Bind("Recording", "DismissNoticeKey", "<Keyboard>/delete",
            "Press to hide the notice currently on screen (for example the AI voice sharing notice). "
          + "Empty = disabled.");

        // The key in the file is "Enabled", not the field name, so renaming the field alone does
        // not touch stored settings.
        MimicsEnabled = cfg.Bind("Mimics (host only)", "Enabled", true,
            "Allow enemies to play recorded voice clips.");
        MaxClipsPerPlayer = cfg.Bind("Mimics (host only)", "MaxClipsPerPlayer", 15,
            new ConfigDescription("How many clips per player the lobby keeps. Oldest are dropped first.",
                new AcceptableValueRange<int>(1, 100)));
        // Each interval is range-checked on its own, not against the other.
        MinInterval = cfg.Bind("Mimics (host only)", "MinInterval", 25f,
            new ConfigDescription("Minimum seconds between mimics from the same enemy.",
                new AcceptableValueRange<float>(3f, 600f)));
        MaxInterval = cfg.Bind("Mimics (host only)", "MaxInterval", 80f,
            new ConfigDescription("Maximum seconds between mimics from the same enemy.",
                new AcceptableValueRange<float>(3f, 900f)));
        // Zero is within range, so the listener cooldown can be switched off entirely.
        ListenerCooldown = cfg.Bind("Mimics (host only)", "ListenerCooldown", 7f,
            new ConfigDescription(
                "After a player hears a mimic, no other enemy near them mimics for this many seconds. "
              + "Enemies in other parts of the level can still talk at the same time.",
                new AcceptableValueRange<float>(0f, 120f)));
        // 0 to 1 is a fraction of enemies, not a percentage.
        MinMimicShare = cfg.Bind("Mimics (host only)", "MinMimicShare", 0.5f,
            new ConfigDescription(
                "Each level rolls what share of its enemies can mimic: somewhere between this and all of them. "
              + "1 = every enemy, every level.",
                new AcceptableValueRange<float>(0f, 1f)));
        MimicChance = cfg.Bind("Mimics (host only)", "MimicChance", 0.65f,
            new ConfigDescription("Chance an enemy actually speaks when its timer is up.",
                new AcceptableValueRange<float>(0f, 1f)));
        HearingRange = cfg.Bind("Mimics (host only)", "HearingRange", 35f,
            new ConfigDescription(
                "An enemy only mimics when a living player (other than the voice's owner) is within this many meters.",
                new AcceptableValueRange<float>(5f, 200f)));
        // Zero is allowed, which puts no distance limit on living owners.
        MinOwnerDistance = cfg.Bind("Mimics (host only)", "MinOwnerDistance", 25f,
            new ConfigDescription(
                "A living player's voice is not used by an enemy closer to them than this. "
              + "Farther players are preferred.",
                new AcceptableValueRange<float>(0f, 200f)));
        AllowNearbyOwnerFallback = cfg.Bind("Mimics (host only)", "AllowNearbyOwnerFallback", false,
            "If every voice owner is close to the enemy, use one anyway (with low weight) instead of staying quiet.");
        // Zero is within range, so dead players' voices can be given no weight at all.
        DeadOwnerWeight = cfg.Bind("Mimics (host only)", "DeadOwnerWeight", 1.5f,
            new ConfigDescription(
                "Selection weight for dead players' voices relative to a far-away living player (1.0).",
                new AcceptableValueRange<float>(0f, 10f)));
        // Up to plus or minus 0.5.
        PitchVariation = cfg.Bind("Mimics (host only)", "PitchVariation", 0.05f,
            new ConfigDescription("Random pitch/speed variation (+/-). Small values keep it believable.",
                new AcceptableValueRange<float>(0f, 0.5f)));
        MinVolume = cfg.Bind("Mimics (host only)", "MinVolume", 0.8f,
            new ConfigDescription("Playback volume is randomized between this and 1.",
                new AcceptableValueRange<float>(0f, 1f)));
        FragmentChance = cfg.Bind("Mimics (host only)", "FragmentChance", 0.25f,
            new ConfigDescription("Chance to play only a random piece of a clip instead of the whole thing.",
                new AcceptableValueRange<float>(0f, 1f)));
        RepeatChance = cfg.Bind("Mimics (host only)", "RepeatChance", 0.15f,
            new ConfigDescription(
                "Chance an enemy follows up with another clip from the same player a few seconds later.",
                new AcceptableValueRange<float>(0f, 1f)));
        // The default holds three names. IsExcluded splits the list on commas, trims each name and
        // ignores case.
        ExcludedEnemies = cfg.Bind("Mimics (host only)", "ExcludedEnemies",
            "Docile Locust Bees,Manticoil,Red Locust Bees",
            "Comma-separated enemy names that never mimic.");

        ShareVoiceWithHostAi = cfg.Bind("AI Voice Sharing", "ShareVoiceWithHostAi", true,
            "Only matters if the host runs the separate LethalMimics AI add-on and has it switched on "
          + "(you get an on-screen notice). Then your voice chat - only what other players could already "
          + "hear - is sent to the host's computer so enemies can clone your voice and speak as you. "
          + "Set false to opt out; the host then never receives or clones your voice.");
        // The key in the file is "StreamSampleRate". Only 16000 and 24000 are accepted.
        AiStreamSampleRate = cfg.Bind("AI Voice Sharing", "StreamSampleRate", 16000,
            new ConfigDescription("Sample rate of voice sent to the host's AI.",
                new AcceptableValueList<int>(16000, 24000)));
    }

    /// <summary>
    /// Recomputed on every access and never created here. ClipPersistence adds a "clips" subfolder
    /// beneath it.
    /// </summary>
    public static string DataDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LethalMimics");

    /// <summary>
    /// The parsed set, paired with the exact raw text it was built from.
    /// </summary>
    private HashSet<string>? excludedCache;
    private string? excludedCacheSource;

    /// <summary>
    /// Null or empty names are never excluded.
    /// </summary>
    public bool IsExcluded(string? enemyName)
    {
        if (string.IsNullOrEmpty(enemyName))
        {
            return false;
        }

        // A null Value is treated as an empty list, which excludes nothing.
        var raw = ExcludedEnemies.Value ?? "";
        if (excludedCache == null || excludedCacheSource != raw)
        {
            // Empty pieces are dropped: "Manticoil,, Red Locust Bees" yields two names.
            excludedCache = new HashSet<string>(
                raw.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0),
                StringComparer.OrdinalIgnoreCase);
            // Saving the source text lets a runtime edit of the entry rebuild the set on the next
            // call.
            excludedCacheSource = raw;
        }

        // The queried name is trimmed too, so " manticoil " matches "Manticoil".
        return excludedCache.Contains(enemyName.Trim());
    }
}
