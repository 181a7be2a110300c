// Stand-in for the game's own types (its Assembly-CSharp) that the plug-in reads, not the game: the
// round (players, ship phase, voice chat), spawned enemies, the voice mixer groups, players and enemies
// with the fields the plug-in uses, and the audio occlusion component (a plain component here: the
// stand-in world has no walls).
using System.Collections.Generic;
using Dissonance;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Audio;

public class EnemyType : ScriptableObject
{
    public string enemyName;
}

public class EnemyAI : NetworkBehaviour
{
    public EnemyType enemyType;
    public Transform eye;
    public bool isEnemyDead;
    public bool isOutside;
}

public class StartOfRound : NetworkBehaviour
{
    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public bool inShipPhase;
    public DissonanceComms voiceChatModule;

    public static StartOfRound Instance { get; private set; }

    private void Awake() => Instance = this;
}

public class RoundManager : NetworkBehaviour
{
    public List<EnemyAI> SpawnedEnemies = new List<EnemyAI>();

    public static RoundManager Instance { get; private set; }

    private void Awake() => Instance = this;
}

public class SoundManager : NetworkBehaviour
{
    public AudioMixerGroup[] playerVoiceMixers = new AudioMixerGroup[0];

    public static SoundManager Instance { get; private set; }

    private void Awake() => Instance = this;
}

public class OccludeAudio : MonoBehaviour
{
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public ulong playerClientId;
        public ulong actualClientId;
        public bool isPlayerControlled;
        public bool isPlayerDead;
        public bool isInsideFactory;
        public AudioSource currentVoiceChatAudioSource;
    }
}
