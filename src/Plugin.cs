using BepInEx;
using BepInEx.Logging;
using Unity.Netcode;
using UnityEngine;

namespace LethalMimics;

/// <summary>
/// The BepInEx entry point: binds the config, adds the recorder, and keeps one MimicManager alive for
/// exactly as long as a network session runs here (host, or a connected client).
/// </summary>
[BepInPlugin(Guid, "LethalMimics", "1.0.0")]
public sealed class Plugin : BaseUnityPlugin
{
    public const string Guid = "LethalMimics";

    internal static ManualLogSource Log = null!;
    internal static MimicConfig Cfg = null!;

    private MimicManager? manager;

    private void Awake()
    {
        Log = Logger;
        Cfg = new MimicConfig(Config);
        gameObject.AddComponent<VoiceRecorder>();
        Log.LogInfo("LethalMimics loaded.");
    }

    private void Update()
    {
        var net = NetworkManager.Singleton;
        var session = net != null && (net.IsServer || net.IsConnectedClient);
        if (session && manager == null)
        {
            manager = new GameObject("LethalMimics.Manager").AddComponent<MimicManager>();
        }
        else if (!session && manager != null)
        {
            // Its OnDestroy unregisters the messages, so the next session starts fresh.
            Destroy(manager.gameObject);
            manager = null;
        }
    }
}
