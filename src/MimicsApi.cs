using System;
using UnityEngine;

namespace LethalMimics;

/// <summary>
/// The entry point for the separate AI add-on: it registers itself as <see cref="VoiceAi"/> and can
/// follow each hosted session through <see cref="HostSessionStarted"/>.
/// </summary>
public static class MimicsApi
{
    /// <summary>The registered voice AI, or null when no add-on is installed.</summary>
    public static IMimicVoiceAi? VoiceAi { get; set; }

    /// <summary>Raised on the host when a session's MimicManager starts, with its GameObject.</summary>
    public static event Action<GameObject>? HostSessionStarted;

    internal static void RaiseHostSessionStarted(GameObject manager) => HostSessionStarted?.Invoke(manager);
}
