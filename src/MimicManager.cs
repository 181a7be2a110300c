using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace LethalMimics
{
    /// <summary>
    /// Drives mimic voices.
    ///
    /// Networking:
    ///  - Every client records its own chat and uploads each clip to the host, which stores it and
    ///    passes it on to the rest of the lobby.
    ///  - The host decides when an enemy mimics someone and sends a play message naming the enemy's
    ///    NetworkObject and the clip. Each client plays it with a local speaker; the host plays it locally.
    /// </summary>
    public sealed class MimicManager : MonoBehaviour
    {
        public static MimicManager Instance { get; private set; }

        private readonly ClipStore store = new ClipStore();

        /// <summary>Transfers being reassembled from their chunks.</summary>
        private readonly Dictionary<(Payload kind, ulong owner, uint id), PendingTransfer> pending = new Dictionary<(Payload, ulong, uint), PendingTransfer>();

        /// <summary>Our own recorded clips, in upload order, with their on-disk copy for pruning.</summary>
        private readonly List<OwnClip> ownClips = new List<OwnClip>();

        /// <summary>Play messages that arrived before their clip, waiting to be played once it lands.</summary>
        private readonly List<PendingPlay> pendingPlays = new List<PendingPlay>();

        private uint nextLocalId = 1;
        private uint nextVoiceId = 1;
        private uint nextGeneratedId = GeneratedIdBit;

        private bool registered;

        /// <summary>Participants who turned "Share voice with host AI" off.</summary>
        private readonly HashSet<ulong> aiOptOut = new HashSet<ulong>();

        // Host-only scheduling state.
        private readonly Dictionary<EnemyAI, float> nextMimicTime = new Dictionary<EnemyAI, float>();
        private readonly Dictionary<EnemyAI, float> busyUntil = new Dictionary<EnemyAI, float>();
        // Recently played (owner, id) pairs.
        private readonly List<(ulong owner, uint id)> recentlyPlayed = new List<(ulong, uint)>();
        private readonly List<MimicEvent> mimicEvents = new List<MimicEvent>();
        private readonly Dictionary<EnemyAI, bool> isMimic = new Dictionary<EnemyAI, bool>();
        private readonly Dictionary<ulong, float> listenerReadyTime = new Dictionary<ulong, float>();
        private float nextEvaluation;

        /// <summary>The AI state the host last broadcast, so a change is only sent once.</summary>
        private bool lastBroadcastAiState;

        // Client-side: what the host most recently said its AI was doing.
        private bool clientAiActive;

        /// <summary>
        /// Rolled once per level: the share of enemies that sound like someone. Negative means not rolled yet.
        /// </summary>
        private float levelMimicShare = -1f;

        private const string MsgClip = "LethalMimics.Clip";
        private const string MsgVoice = "LethalMimics.Voice";
        private const string MsgRemove = "LethalMimics.Remove";
        private const string MsgSync = "LethalMimics.SyncRequest";
        private const string MsgPlay = "LethalMimics.Play";
        private const string MsgAiState = "LethalMimics.AiState";

        /// <summary>Target µ-law payload per fragment, leaving room for the header inside one message.</summary>
        private const int ChunkSize = 16 * 1024;

        /// <summary>Anything claiming to be bigger than this is ignored.</summary>
        private const int MaxClipBytes = 1_440_000;

        /// <summary>
        /// Sentinel id in remove messages meaning every clip of the owner.
        /// </summary>
        private const uint AllClips = 0xFFFFFFFF;

        /// <summary>Ids generated from AI lines occupy the top of the id space, away from clip ids.</summary>
        private const uint GeneratedIdBit = 0x80000000;

        private static NetworkManager Net => NetworkManager.Singleton;
        private static bool IsServer => Net != null && Net.IsServer;
        private static ulong LocalId => Net.LocalClientId;
        private static MimicConfig Cfg => Plugin.Cfg;

        public int OwnClipCount => ownClips.Count;

        /// <summary>
        /// On the host, whether the model is actually running. On a client, whether the host has told us
        /// it is.
        /// </summary>
        public bool AiActive => IsServer ? AiRunning : clientAiActive;

        /// <summary>True only where the voice AI is present and active.</summary>
        private static bool AiRunning => Ai != null && Ai.Active;
        private static IMimicVoiceAi Ai => MimicsApi.VoiceAi;

        private void Awake() => Instance = this;

        private void Start()
        {
            // Without messaging, registered stays false and every send, receive and Update path
            // returns early.
            var manager = Net != null ? Net.CustomMessagingManager : null;
            if (manager == null)
            {
                Plugin.Log.LogError("Netcode messaging unavailable; mimic voices disabled for this session.");
                return;
            }

            manager.RegisterNamedMessageHandler(MsgClip, (sender, reader) => OnTransferMessage(Payload.Clip, sender, reader));
            manager.RegisterNamedMessageHandler(MsgVoice, (sender, reader) => OnTransferMessage(Payload.Voice, sender, reader));
            manager.RegisterNamedMessageHandler(MsgRemove, OnRemoveMessage);
            manager.RegisterNamedMessageHandler(MsgSync, OnSyncRequest);
            manager.RegisterNamedMessageHandler(MsgPlay, OnPlayMessage);
            manager.RegisterNamedMessageHandler(MsgAiState, OnAiStateMessage);
            registered = true;

            if (IsServer)
            {
                Net.OnClientDisconnectCallback += OnClientDisconnected;
                // The host's own choice comes straight from its config.
                if (!Cfg.ShareVoiceWithHostAi.Value)
                    aiOptOut.Add(LocalId);
                MimicsApi.RaiseHostSessionStarted(gameObject);
                // Seeds the last-sent state so BroadcastAiState sends only a later change. Clients
                // that join get the current state in the sync reply.
                lastBroadcastAiState = AiRunning;
            }
            else
            {
                SendSyncRequest();
            }

            // Saved clips are uploaded only after registration above, because SubmitLocalClip
            // drops anything submitted while registered is false. On a client they follow the sync
            // request.
            if (Cfg.SaveClips.Value)
            {
                var saved = ClipPersistence.LoadAll(Cfg.MaxSavedClips.Value);
                foreach (var c in saved)
                    SubmitLocalClip(c.SampleRate, c.Encoded, c.Path);
                if (saved.Count > 0)
                    Plugin.Log.LogInfo($"Uploaded {saved.Count} saved mimic clip(s).");
            }
        }

        private void OnDestroy()
        {
            // Clears Instance only while it still points here, so a newer manager keeps its
            // reference.
            if (Instance == this) Instance = null;
            if (Net == null) return;
            if (registered && Net.CustomMessagingManager != null)
                foreach (var name in new[] { MsgClip, MsgVoice, MsgRemove, MsgSync, MsgPlay, MsgAiState })
                    Net.CustomMessagingManager.UnregisterNamedMessageHandler(name);
            Net.OnClientDisconnectCallback -= OnClientDisconnected;
        }

        // ------------------------------------------------------------------
        // Recording a clip
        // ------------------------------------------------------------------

        public void SubmitLocalClip(int sampleRate, byte[] encoded, string savedPath)
        {
            if (!registered) return; // no connection to send it on
            var id = nextLocalId++;
            ownClips.Add(new OwnClip(id, savedPath));
            // Keep only the newest clips, deleting the saved copy and withdrawing the clip.
            while (ownClips.Count > Cfg.MaxSavedClips.Value)
            {
                // Oldest first, because ownClips is in upload order. The clip just appended counts
                // toward the limit.
                var oldest = ownClips[0];
                ownClips.RemoveAt(0);
                ClipPersistence.Delete(oldest.Path);
                RemoveOwnClip(oldest.Id);
            }

            var clip = new MimicClip(LocalId, id, sampleRate, encoded);
            if (IsServer)
            {
                HostAddClip(clip); // nobody is going to "send" a message to ourselves
            }
            else
            {
                // The host stores it and passes it on to everyone else.
                SendTransfer(MsgClip, clip.Owner, clip.Id, clip.SampleRate, clip.Encoded, new[] { 0UL });
            }
        }

        public void ClearLocalClips()
        {
            foreach (var c in ownClips)
                ClipPersistence.Delete(c.Path);
            ownClips.Clear();
            // AllClips withdraws every clip stored under our id, not just those still listed here.
            // The other machines also drop our half-received transfers.
            RemoveOwnClip(AllClips);
        }

        private void RemoveOwnClip(uint id)
        {
            if (IsServer)
            {
                HostRemove(LocalId, id, LocalId);
            }
            else
            {
                using var w = new FastBufferWriter(16, Allocator.Temp);
                ulong owner = LocalId;
                w.WriteValueSafe(in owner);
                w.WriteValueSafe(in id);
                // Always addressed to the host, client id 0. The host ignores the owner field and
                // removes only the sender's clips.
                Net.CustomMessagingManager.SendNamedMessage(MsgRemove, 0UL, w, NetworkDelivery.ReliableSequenced);
            }
        }

        // ------------------------------------------------------------------
        // Sending other players' chat to the host's AI
        // ------------------------------------------------------------------

        /// <summary>
        /// Sends our own utterance to the host's voice AI, or hands it over directly when we are the host.
        /// </summary>
        public void SubmitUtterance(float[] samples, int sampleRate)
        {
            // Does nothing on empty input, when we opted out, or when the AI is not known to be
            // running.
            if (!registered || !AiActive || !Cfg.ShareVoiceWithHostAi.Value || samples.Length == 0) return;

            if (IsServer)
            {
                Ai.OnSpeech(LocalId, samples, sampleRate);
                return;
            }

            // 16-bit little-endian PCM.
            var pcm = new byte[samples.Length * 2];
            for (var i = 0; i < samples.Length; i++)
            {
                // Scaled by 32767 and clamped, so out-of-range samples saturate instead of
                // wrapping. 1.0 gives 32767, and 0.5 gives 16383 after truncation.
                var s = (short)Mathf.Clamp(samples[i] * 32767f, short.MinValue, short.MaxValue);
                pcm[i * 2] = (byte)s;
                pcm[i * 2 + 1] = (byte)(s >> 8);
            }
            SendTransfer(MsgVoice, LocalId, nextVoiceId++, sampleRate, pcm, new[] { 0UL });
        }

        // ------------------------------------------------------------------
        // Chunked transfers (reused for our uploads and the host's clip redistribution)
        // ------------------------------------------------------------------

        private enum Payload : byte { Clip, Voice }

        private void SendTransfer(string message, ulong owner, uint id, int sampleRate, byte[] data, IReadOnlyList<ulong> targets)
        {
            if (targets.Count == 0) return;
            var total = data.Length;
            // Integer ceiling division, never less than one message. 40,000 bytes gives 3.
            var count = Mathf.Max(1, (total + ChunkSize - 1) / ChunkSize);

            for (var i = 0; i < count; i++)
            {
                var offset = i * ChunkSize;
                var len = Mathf.Min(ChunkSize, total - offset);

                // The chunk plus room for the header (owner, id, rate, total, index, count, length).
                using var w = new FastBufferWriter(ChunkSize + 64, Allocator.Temp);
                w.WriteValueSafe(in owner);
                w.WriteValueSafe(in id);
                w.WriteValueSafe(in sampleRate);
                w.WriteValueSafe(in total);
                w.WriteValueSafe(in i);
                w.WriteValueSafe(in count);
                w.WriteValueSafe(in len);
                w.WriteBytesSafe(data, len, offset);

                // The host may address several clients. A client only ever sends to targets[0],
                // the host.
                if (IsServer)
                    Net.CustomMessagingManager.SendNamedMessage(message, targets, w, NetworkDelivery.ReliableFragmentedSequenced);
                else
                    Net.CustomMessagingManager.SendNamedMessage(message, targets[0], w, NetworkDelivery.ReliableFragmentedSequenced);
            }
        }

        private void OnTransferMessage(Payload kind, ulong sender, FastBufferReader reader)
        {
            reader.ReadValueSafe(out ulong owner);
            reader.ReadValueSafe(out uint id);
            reader.ReadValueSafe(out int sampleRate);
            reader.ReadValueSafe(out int total);
            reader.ReadValueSafe(out int index);
            reader.ReadValueSafe(out int count);
            reader.ReadValueSafe(out int length);

            if (IsServer)
            {
                // On the host, a message from the host's own id is ignored.
                if (sender == 0) return;
                owner = sender; // never trust a client's claim about whose clip this is
                // ...including the clips our own AI makes up, which only the host ever announces.
                if (kind == Payload.Clip && (id & GeneratedIdBit) != 0) return;
                if (kind == Payload.Voice && !AiAllowedFor(sender)) return; // they opted their voice out
            }
            else if (kind == Payload.Voice || sender != 0 || owner == LocalId)
            {
                return; // only the host ever receives voice or sends clips to clients
            }

            // Clips are µ-law at one byte per sample and voice is 16-bit PCM at two bytes per
            // sample. At 48,000 Hz that allows 30 s of clip (1,440,000 bytes) and 16 s of voice
            // (1,536,000 bytes).
            var maxTotal = kind == Payload.Voice ? 1_536_000 : MaxClipBytes;
            var expectedCount = (total + ChunkSize - 1) / ChunkSize;
            // The header is checked against itself before any buffer is touched. count must equal
            // the value derived from total, so a transfer's Got array always matches the valid
            // index range, and index * ChunkSize + length <= total keeps the copy inside Data. For
            // total 40,000 the count is 3, with chunks of 16,384, 16,384 and 7,232 bytes.
            if (sampleRate < 4000 || sampleRate > 48_000 || total <= 0 || total > maxTotal
                || count != expectedCount || index < 0 || index >= count || length <= 0 || length > ChunkSize
                || index * ChunkSize + length > total)
            {
                Plugin.Log.LogWarning($"Dropping malformed {kind} chunk from client {sender}.");
                return;
            }

            // Ignore a clip we already hold.
            if (kind == Payload.Clip && store.Get(owner, id) != null) return;

            var key = (kind, owner, id);
            // A chunk whose total or sample rate disagrees with the transfer in progress starts it
            // over and discards what was gathered. Because count follows from total, the new Got
            // array still fits.
            if (!pending.TryGetValue(key, out var transfer) || transfer.Total != total || transfer.SampleRate != sampleRate)
            {
                transfer = new PendingTransfer
                {
                    Total = total,
                    Count = count,
                    SampleRate = sampleRate,
                    Data = new byte[total],
                    Got = new bool[count],
                    Started = Time.time,
                };
                pending[key] = transfer;
            }

            reader.ReadBytesSafe(ref transfer.Data, length, index * ChunkSize);
            // A repeated chunk overwrites the same bytes but counts only once toward Received.
            if (!transfer.Got[index])
            {
                transfer.Got[index] = true;
                transfer.Received++;
            }
            if (transfer.Received < transfer.Count) return;

            pending.Remove(key);

            if (kind == Payload.Voice)
            {
                var samples = new float[transfer.Data.Length / 2];
                for (var i = 0; i < samples.Length; i++)
                    samples[i] = (short)(transfer.Data[i * 2] | (transfer.Data[i * 2 + 1] << 8)) / 32768f;
                // Consent is checked again on completion, because the owner may have opted out or
                // the AI may have stopped while chunks were arriving.
                if (AiAllowedFor(owner)) Ai.OnSpeech(owner, samples, sampleRate);
                return;
            }

            var clip = new MimicClip(owner, id, sampleRate, transfer.Data);

            if (IsServer)
            {
                HostAddClip(clip);
            }
            else
            {
                store.Add(clip, int.MaxValue); // the host enforces its own cap
                // A play message that arrived before this clip can run now.
                FlushPendingPlays(owner, id);
            }
        }

        // ------------------------------------------------------------------
        // Host: storing and sharing clips
        // ------------------------------------------------------------------

        private void HostAddClip(MimicClip clip)
        {
            // Add returns the clips pushed out by the per-player cap.
            var pruned = store.Add(clip, Cfg.MaxClipsPerPlayer.Value);

            SendTransfer(MsgClip, clip.Owner, clip.Id, clip.SampleRate, clip.Encoded,
                ClientsExcept(clip.Owner)); // the owner already has their own copy

            // Announcing the discarded clips keeps every machine's store in step.
            foreach (var old in pruned)
                HostRemove(old.Owner, old.Id, null);

            // Feed the recording to the voice AI if its owner allows it.
            if (AiAllowedFor(clip.Owner))
                Ai.OnRecordedClip(clip.Owner, AudioCodec.DecodeMuLaw(clip.Encoded, 0, clip.SampleCount), clip.SampleRate);

            Plugin.Log.LogDebug($"Stored clip {clip.Id} from client {clip.Owner} ({clip.Duration:0.0}s). Total clips: {store.Count}");
        }

        private void OnRemoveMessage(ulong sender, FastBufferReader reader)
        {
            reader.ReadValueSafe(out ulong owner);
            reader.ReadValueSafe(out uint id);

            if (IsServer)
            {
                if (sender != 0) HostRemove(sender, id, sender); // you can only remove your own clips
            }
            else if (sender == 0)
            {
                RemoveLocal(owner, id);
            }
        }

        /// <summary>
        /// Removes here, then tells every client except `except`; null means all clients. The host
        /// itself is never a target.
        /// </summary>
        private void HostRemove(ulong owner, uint id, ulong? except)
        {
            RemoveLocal(owner, id);
            var targets = except.HasValue ? ClientsExcept(except.Value) : ClientsExcept();
            if (targets.Count == 0) return;
            using var w = new FastBufferWriter(16, Allocator.Temp);
            w.WriteValueSafe(in owner);
            w.WriteValueSafe(in id);
            Net.CustomMessagingManager.SendNamedMessage(MsgRemove, targets, w, NetworkDelivery.ReliableSequenced);
        }

        private void RemoveLocal(ulong owner, uint id)
        {
            // AllClips is a sentinel meaning every clip of this owner. It also abandons that
            // owner's half-received clips and voice.
            if (id == AllClips)
            {
                store.RemoveAll(owner);
                foreach (var key in pending.Keys.Where(k => k.owner == owner).ToList())
                    pending.Remove(key);
            }
            else
            {
                store.Remove(owner, id);
            }
        }

        private void SendSyncRequest()
        {
            using var w = new FastBufferWriter(4, Allocator.Temp);
            byte version = 2;
            w.WriteValueSafe(in version);
            var share = Cfg.ShareVoiceWithHostAi.Value;
            w.WriteValueSafe(in share);
            Net.CustomMessagingManager.SendNamedMessage(MsgSync, 0UL, w, NetworkDelivery.ReliableSequenced);
        }

        private void OnSyncRequest(ulong sender, FastBufferReader reader)
        {
            if (!IsServer || sender == 0) return;

            // Requests that carry no answer count as opted out.
            var consents = false;
            // A version byte plus the consent bool. A shorter request leaves consents false.
            if (reader.TryBeginRead(2))
            {
                reader.ReadValueSafe(out byte version);
                reader.ReadValueSafe(out consents);
            }
            if (consents) aiOptOut.Remove(sender);
            else aiOptOut.Add(sender);

            // The joiner learns the AI state here, because BroadcastAiState only reports changes.
            using (var ai = new FastBufferWriter(4, Allocator.Temp))
            {
                var running = AiRunning;
                ai.WriteValueSafe(in running);
                Net.CustomMessagingManager.SendNamedMessage(MsgAiState, sender, ai, NetworkDelivery.ReliableSequenced);
            }

            // The joiner's own clips are left out, since a client drops clips owned by itself
            // anyway.
            var clips = store.All.Where(c => c.Owner != sender).ToList();
            foreach (var clip in clips)
                SendTransfer(MsgClip, clip.Owner, clip.Id, clip.SampleRate, clip.Encoded, new[] { sender });
            Plugin.Log.LogDebug($"Sent {clips.Count} clip(s) to joining client {sender} (AI sharing: {consents}).");
        }

        private void OnAiStateMessage(ulong sender, FastBufferReader reader)
        {
            if (IsServer || sender != 0) return; // only the host speaks this

            reader.ReadValueSafe(out bool active);
            var wasAi = clientAiActive;
            clientAiActive = active;

            // Notifies only on a transition; a repeated state stays silent.
            if (!active)
            {
                if (wasAi) VoiceRecorder.Notify("Host turned AI voice cloning OFF - your voice is no longer being sent.", 6f);
                return;
            }

            if (wasAi) return;
            VoiceRecorder.Notify(Cfg.ShareVoiceWithHostAi.Value
                ? "Host has AI voice cloning ON: your voice chat is sent to the host so enemies can speak as you. Set ShareVoiceWithHostAi=false to opt out."
                : "Host has AI voice cloning ON. You opted out, so your voice is not shared or cloned.", 25f);
        }

        /// <summary>
        /// Tells the clients when the host's AI starts or stops running.
        /// </summary>
        internal void BroadcastAiState()
        {
            if (!IsServer || !registered) return;
            var running = AiRunning;
            // This runs every frame from Update, so this check keeps it to one message per change.
            if (running == lastBroadcastAiState) return;
            lastBroadcastAiState = running;

            var targets = ClientsExcept();
            if (targets.Count == 0) return;
            using var w = new FastBufferWriter(4, Allocator.Temp);
            w.WriteValueSafe(in running);
            Net.CustomMessagingManager.SendNamedMessage(MsgAiState, targets, w, NetworkDelivery.ReliableSequenced);
        }

        /// <summary>Whether this participant's own voice is fed to the host's model.</summary>
        public bool AiAllowedFor(ulong clientId) => AiRunning && !aiOptOut.Contains(clientId);

        private void OnClientDisconnected(ulong clientId)
        {
            if (!IsServer || clientId == 0) return; // Only the host ever drops clients
            // Passing the leaver as except skips sending to a client that is gone.
            HostRemove(clientId, AllClips, clientId);
            aiOptOut.Remove(clientId);
            Ai?.OnPlayerLeft(clientId);
        }

        /// <summary>
        /// Client id 0 is the host and is always excluded. params lets callers exclude more ids.
        /// </summary>
        private static List<ulong> ClientsExcept(params ulong[] excluded)
        {
            var list = new List<ulong>();
            foreach (var id in Net.ConnectedClientsIds)
                if (id != 0 && !excluded.Contains(id)) list.Add(id);
            return list;
        }

        // ------------------------------------------------------------------
        // Client: receiving playback instructions
        // ------------------------------------------------------------------

        private void OnPlayMessage(ulong sender, FastBufferReader reader)
        {
            if (IsServer || sender != 0) return; // play events only flow host -> client

            var play = new PendingPlay { Received = Time.time };
            reader.ReadValueSafe(out play.EnemyId);
            reader.ReadValueSafe(out play.Owner);
            reader.ReadValueSafe(out play.ClipId);
            reader.ReadValueSafe(out play.Pitch);
            reader.ReadValueSafe(out play.Volume);
            reader.ReadValueSafe(out play.Start);
            reader.ReadValueSafe(out play.Length);

            if (play.Owner == LocalId) return; // our own lines are never played back to us
            if (!TryPlay(play)) pendingPlays.Add(play);
        }

        private bool TryPlay(PendingPlay play)
        {
            var clip = store.Get(play.Owner, play.ClipId);
            if (clip == null) return false; // clip hasn't arrived yet

            // The NetworkObjectId resolves to the local spawned object, and the EnemyAI may sit on
            // a child of it.
            if (Net.SpawnManager.SpawnedObjects.TryGetValue(play.EnemyId, out var netObj) && netObj != null)
                PlayLocal(netObj.GetComponentInChildren<EnemyAI>(), clip, play.Pitch, play.Volume, play.Start, play.Length);
            return true; // enemy gone - drop it either way
        }

        private void FlushPendingPlays(ulong owner, uint id)
        {
            // Iterates backwards so RemoveAt does not skip the next entry.
            for (var i = pendingPlays.Count - 1; i >= 0; i--)
            {
                var play = pendingPlays[i];
                if (play.Owner != owner || play.ClipId != id) continue;
                pendingPlays.RemoveAt(i);
                TryPlay(play);
            }
        }

        // ------------------------------------------------------------------
        // Host: playback events
        // ------------------------------------------------------------------

        private void HostBroadcastPlay(EnemyAI enemy, MimicClip clip, float pitch, float volume, int start, int length)
        {
            // Real playback time shrinks or stretches with pitch, and a pitch below 0.1 counts as
            // 0.1 so the division never blows up. For example, 48,000 samples at 24,000 Hz and
            // pitch 0.5 take 4 s.
            var playbackSeconds = (length / (float)clip.SampleRate) / Mathf.Max(pitch, 0.1f);
            var cooldownUntil = Time.time + playbackSeconds + Cfg.ListenerCooldown.Value;
            // Every alive player within hearing range is held off further mimics until the line
            // ends plus ListenerCooldown.
            foreach (var player in ListenersOf(enemy))
                listenerReadyTime[player.actualClientId] = cooldownUntil;

            var targets = ClientsExcept(clip.Owner); // the owner never hears their own voice mimicked
            if (targets.Count > 0)
            {
                using var w = new FastBufferWriter(64, Allocator.Temp);
                ulong enemyId = enemy.NetworkObjectId;
                w.WriteValueSafe(in enemyId);
                w.WriteValueSafe(in clip.Owner);
                w.WriteValueSafe(in clip.Id);
                w.WriteValueSafe(in pitch);
                w.WriteValueSafe(in volume);
                w.WriteValueSafe(in start);
                w.WriteValueSafe(in length);
                Net.CustomMessagingManager.SendNamedMessage(MsgPlay, targets, w, NetworkDelivery.ReliableFragmentedSequenced);
            }

            // The host never receives its own message, so play it locally as well.
            if (clip.Owner != LocalId)
                PlayLocal(enemy, clip, pitch, volume, start, length);

            // The enemy stays busy half a second beyond the end of the line.
            busyUntil[enemy] = Time.time + (length / (float)clip.SampleRate) / Mathf.Max(0.1f, pitch) + 0.5f;

            mimicEvents.Add(new MimicEvent(enemy, clip.Owner, Time.time));

            // Only real clips get "heard recently" suppression.
            if ((clip.Id & GeneratedIdBit) == 0)
            {
                recentlyPlayed.Add((clip.Owner, clip.Id));
                // Keeps only the six most recent plays; index 0 is the oldest.
                if (recentlyPlayed.Count > 6) recentlyPlayed.RemoveAt(0);
            }
        }

        /// <summary>
        /// Plays a freshly generated line: the clip is sent to the clients first, then played like a
        /// recording, and removed again shortly after it ends.
        /// </summary>
        public void HostPlayGenerated(EnemyAI enemy, ulong owner, float[] samples, int sampleRate)
        {
            if (!IsServer || enemy == null || enemy.isEnemyDead || samples.Length == 0) return;
            // Generated ids count up from GeneratedIdBit, apart from recorded ids, which start at
            // 1.
            var clip = new MimicClip(owner, nextGeneratedId++, sampleRate, AudioCodec.EncodeMuLaw(samples));
            // The owner never hears their own voice mimicked, so they don't need the clip.
            SendTransfer(MsgClip, clip.Owner, clip.Id, clip.SampleRate, clip.Encoded, ClientsExcept(owner));

            // Half the usual pitch spread. With PitchVariation 0.2, the pitch falls in 0.9..1.1.
            var spread = Cfg.PitchVariation.Value * 0.5f;
            HostBroadcastPlay(enemy, clip,
                1f + UnityEngine.Random.Range(-spread, spread),
                UnityEngine.Random.Range(Mathf.Min(Cfg.MinVolume.Value, 1f), 1f), 0, clip.SampleCount);
            // The clip is kept 20 s past its own length before it is withdrawn everywhere.
            StartCoroutine(RemoveGeneratedLater(clip, clip.Duration + 20f));
        }

        /// <summary>Drops a generated line from every store after the delay.</summary>
        private IEnumerator RemoveGeneratedLater(MimicClip clip, float delay)
        {
            yield return new WaitForSeconds(delay);
            // Excludes the owner, who never received this clip.
            HostRemove(clip.Owner, clip.Id, clip.Owner);
        }

        private static void PlayLocal(EnemyAI enemy, MimicClip clip, float pitch, float volume, int start, int length)
        {
            if (enemy == null || enemy.isEnemyDead) return;
            // Clamped so a start or length from a message cannot reach past the clip.
            start = Mathf.Clamp(start, 0, clip.SampleCount - 1);
            length = Mathf.Clamp(length, 1, clip.SampleCount - start);
            var emitter = enemy.GetComponent<MimicEmitter>();
            // The emitter is added on first use and reused afterwards.
            if (emitter == null) emitter = enemy.gameObject.AddComponent<MimicEmitter>();
            emitter.Play(clip, start, length, pitch, volume, FindPlayer(clip.Owner));
        }

        public static GameNetcodeStuff.PlayerControllerB FindPlayer(ulong clientId)
        {
            var start = StartOfRound.Instance;
            if (start == null) return null;
            // Dead players count too, so their clips can still be played.
            foreach (var p in start.allPlayerScripts)
                if (p != null && (p.isPlayerControlled || p.isPlayerDead) && p.actualClientId == clientId) return p;
            return null;
        }

        // ------------------------------------------------------------------
        // Host: choosing who mimics who, and when
        // ------------------------------------------------------------------

        public IEnumerable<MimicEvent> RecentMimics(float withinSeconds)
            => mimicEvents.Where(e => Time.time - e.Time <= withinSeconds).OrderByDescending(e => e.Time);

        public void MarkBusy(EnemyAI enemy, float seconds)
        {
            if (enemy != null) busyUntil[enemy] = Time.time + seconds;
        }

        /// <summary>Picks the nearest free mimic within hearing range of the listener that could plausibly be this player.</summary>
        public EnemyAI EnemyThatCouldBe(ulong owner, GameNetcodeStuff.PlayerControllerB listener)
        {
            var rm = RoundManager.Instance;
            if (rm == null) return null;
            var alive = AlivePlayers();
            // Uses the same filters as scheduling: a mimic, not busy, within hearing of the
            // listener, and with a positive weight for this owner. The nearest one wins.
            return rm.SpawnedEnemies
                .Where(e => e != null && !e.isEnemyDead && e.IsSpawned && IsMimic(e) && !IsBusy(e))
                .Where(e => Vector3.Distance(e.transform.position, listener.transform.position) <= Cfg.HearingRange.Value)
                .Where(e => OwnerWeight(e, owner, alive) > 0f)
                .OrderBy(e => Vector3.Distance(e.transform.position, listener.transform.position))
                .FirstOrDefault();
        }

        private bool IsBusy(EnemyAI enemy) => busyUntil.TryGetValue(enemy, out var t) && Time.time < t;

        private static bool IsExcluded(EnemyAI enemy) => Cfg.IsExcluded(enemy.enemyType != null ? enemy.enemyType.enemyName : null);

        /// <summary>Decided once per enemy, so an enemy is a mimic (or not) for its whole time on this level.</summary>
        private bool IsMimic(EnemyAI enemy)
        {
            if (isMimic.TryGetValue(enemy, out var cached)) return cached;

            // Rolled once per level, not per monster. The lower bound comes from the config.
            if (levelMimicShare < 0f)
                levelMimicShare = UnityEngine.Random.Range(Mathf.Clamp01(Cfg.MinMimicShare.Value), 1f);
            // Excluded enemy types are never mimics. Each other enemy passes with probability
            // levelMimicShare, and the answer is cached until the ship phase clears it.
            cached = !IsExcluded(enemy) && UnityEngine.Random.value <= levelMimicShare;
            isMimic[enemy] = cached;
            return cached;
        }

        private static IEnumerable<GameNetcodeStuff.PlayerControllerB> ListenersOf(EnemyAI enemy)
            => AlivePlayers().Where(p => Vector3.Distance(p.transform.position, enemy.transform.position) <= Cfg.HearingRange.Value);

        private bool ListenersOnCooldown(EnemyAI enemy, float now)
            => ListenersOf(enemy).Any(p => listenerReadyTime.TryGetValue(p.actualClientId, out var t) && now < t);

        private static List<GameNetcodeStuff.PlayerControllerB> AlivePlayers()
            => StartOfRound.Instance.allPlayerScripts.Where(p => p != null && p.isPlayerControlled && !p.isPlayerDead).ToList();

        // ------------------------------------------------------------------
        // Host: decision loop, runs every frame when hosting
        // ------------------------------------------------------------------

        private void Update()
        {
            if (!registered) return;

            // Drop partially-received transfers whose remaining chunks never arrived.
            if (pending.Count > 0)
                foreach (var key in pending.Where(kv => Time.time - kv.Value.Started > 60f).Select(kv => kv.Key).ToList())
                    pending.Remove(key);

            // Play messages whose clip has not arrived within 8 s are dropped. Mimic events are
            // kept 60 s, the longest window RecentMimics can see.
            pendingPlays.RemoveAll(p => Time.time - p.Received > 8f);
            mimicEvents.RemoveAll(e => Time.time - e.Time > 60f);

            if (IsServer) { BroadcastAiState(); HostTick(); }
        }

        private void HostTick()
        {
            if (Time.time < nextEvaluation) return;
            // The decision loop runs at most twice a second.
            nextEvaluation = Time.time + 0.5f;

            var start = StartOfRound.Instance;
            var rm = RoundManager.Instance;
            if (start == null || rm == null) return;

            // Returning to the ship resets everything, so whether a monster is somebody is rolled again per level.
            if (start.inShipPhase)
            {
                levelMimicShare = -1f;
                isMimic.Clear();
                listenerReadyTime.Clear();
                return;
            }

            // Recorded clips or generated lines are needed for anyone to speak.
            var canSpeak = store.Count > 0 || (AiRunning && Ai.OwnersWithLines().Any());
            if (!Cfg.MimicsEnabled.Value || !canSpeak) return;

            // Drop schedules for enemies that left, and forget destroyed enemies.
            foreach (var gone in nextMimicTime.Keys.Where(e => e == null || e.isEnemyDead).ToList())
            {
                nextMimicTime.Remove(gone);
                busyUntil.Remove(gone);
            }
            // Destroyed Unity objects compare equal to null, so their cache entries are dropped
            // here.
            foreach (var dead in isMimic.Keys.Where(e => e == null).ToList()) isMimic.Remove(dead);

            var now = Time.time;
            // Taking min and max lets a reversed config still work.
            var minI = Mathf.Min(Cfg.MinInterval.Value, Cfg.MaxInterval.Value);
            var maxI = Mathf.Max(Cfg.MinInterval.Value, Cfg.MaxInterval.Value);

            // Random order so no enemy is always first in line.
            foreach (var enemy in rm.SpawnedEnemies.Where(e => e != null && !e.isEnemyDead && e.IsSpawned)
                                                   .OrderBy(_ => UnityEngine.Random.value).ToList())
            {
                if (!IsMimic(enemy)) continue;
                if (!nextMimicTime.TryGetValue(enemy, out var due))
                {
                    // A first sighting only schedules. The first line comes between half the
                    // minimum and the maximum interval, for example 10–60 s for 20 and 60.
                    nextMimicTime[enemy] = now + UnityEngine.Random.Range(minI * 0.5f, maxI);
                    continue;
                }
                if (now < due) continue;
                if (IsBusy(enemy) || ListenersOnCooldown(enemy, now)) continue;

                switch (TryMimic(enemy))
                {
                    case MimicResult.Played:       nextMimicTime[enemy] = now + UnityEngine.Random.Range(minI, maxI); break;
                    // A failed chance roll waits half a normal interval.
                    case MimicResult.ChanceFailed: nextMimicTime[enemy] = now + UnityEngine.Random.Range(minI, maxI) * 0.5f; break;
                    // Nobody to imitate right now: stay quiet but try again soon.
                    case MimicResult.NoOpportunity: nextMimicTime[enemy] = now + UnityEngine.Random.Range(2f, 5f); break;
                }
            }
        }

        /// <summary>Attempts one mimic on behalf of an enemy.</summary>
        private MimicResult TryMimic(EnemyAI enemy)
        {
            // Candidates are owners with stored clips plus, while the AI runs, consenting owners
            // with generated lines.
            var clipOwners = new HashSet<ulong>(store.Owners);
            if (AiRunning) clipOwners.UnionWith(Ai.OwnersWithLines().Where(AiAllowedFor));
            var owner = PickOwner(enemy, clipOwners);
            // The owner is picked before the chance roll, so having no candidate leads to the
            // short 2–5 s retry rather than a full interval.
            if (owner == null) return MimicResult.NoOpportunity;
            if (UnityEngine.Random.value > Cfg.MimicChance.Value) return MimicResult.ChanceFailed;

            // A generated line is always used when the owner has no recordings, otherwise by the AI's line chance.
            var hasClips = store.ClipsOf(owner.Value).Count > 0;
            if (AiRunning && AiAllowedFor(owner.Value) && Ai.OwnersWithLines().Contains(owner.Value)
                && (!hasClips || UnityEngine.Random.value < Ai.LineChance)
                && Ai.TryTakeLine(owner.Value, out var samples, out var rate))
            {
                HostPlayGenerated(enemy, owner.Value, samples, rate);
                return MimicResult.Played;
            }

            // When no generated line is taken, a recording is used. If there is neither, it counts
            // as no opportunity.
            var clip = PickClip(owner.Value, null);
            if (clip == null) return MimicResult.NoOpportunity;

            PlayWithVariation(enemy, clip);

            if (UnityEngine.Random.value < Cfg.RepeatChance.Value)
                StartCoroutine(FollowUp(enemy, clip, UnityEngine.Random.Range(1.5f, 4f)));
            return MimicResult.Played;
        }

        private enum MimicResult { Played, ChanceFailed, NoOpportunity }

        /// <summary>Weighted pick among the owners this enemy could plausibly be.</summary>
        private ulong? PickOwner(EnemyAI enemy, IEnumerable<ulong> owners)
        {
            var alive = AlivePlayers();
            var weighted = new List<(ulong owner, float weight)>();
            foreach (var owner in owners)
            {
                var weight = OwnerWeight(enemy, owner, alive);
                if (weight > 0f) weighted.Add((owner, weight));
            }
            if (weighted.Count == 0) return null;

            // Roulette pick. For example, weights 0.3 and 0.9 give the first owner a one-in-four
            // chance.
            var pick = UnityEngine.Random.value * weighted.Sum(c => c.weight);
            foreach (var (owner, weight) in weighted)
            {
                pick -= weight;
                if (pick <= 0f) return owner;
            }
            // Reached only when float rounding leaves pick just above zero.
            return weighted[weighted.Count - 1].owner;
        }

        private static float OwnerWeight(EnemyAI enemy, ulong owner, List<GameNetcodeStuff.PlayerControllerB> alive)
        {
            var ownerPlayer = FindPlayer(owner);
            if (ownerPlayer == null) return 0f; // not in this round
            var enemyPos = enemy.transform.position;

            // Someone other than the owner has to be within hearing range.
            var reachable = alive.Where(p => p.actualClientId != owner
                                             && Vector3.Distance(p.transform.position, enemyPos) <= Cfg.HearingRange.Value).ToList();
            if (reachable.Count == 0) return 0f;

            // Dead owners get a fixed weight.
            if (ownerPlayer.isPlayerDead) return Cfg.DeadOwnerWeight.Value;

            // isInsideFactory equal to isOutside means the owner and enemy are in different areas.
            // The distance then counts as infinite and the weight reaches its top of 1.
            var ownerDist = ownerPlayer.isInsideFactory == enemy.isOutside
                ? float.MaxValue // one is inside, the other outside
                : Vector3.Distance(ownerPlayer.transform.position, enemyPos);

            float weight;
            if (ownerDist < Cfg.MinOwnerDistance.Value)
            {
                if (!Cfg.AllowNearbyOwnerFallback.Value) return 0f;
                weight = 0.05f; // owner is close by: only a faint chance
            }
            else
            {
                // Rises from 0.3 at MinOwnerDistance to 1 at 40 m beyond it. With MinOwnerDistance
                // 20 and the owner 40 m away, the weight is 0.65.
                weight = Mathf.Lerp(0.3f, 1f, Mathf.Clamp01((ownerDist - Cfg.MinOwnerDistance.Value) / 40f));
            }

            // A listener standing right next to the owner would notice, so suppress it hard.
            if (reachable.Min(p => Vector3.Distance(p.transform.position, ownerPlayer.transform.position)) < 8f)
                weight *= 0.35f;
            return weight;
        }

        /// <summary>
        /// Picks a clip, avoiding repeats when reasonable; when every clip was played recently, the least
        /// recent one comes back.
        /// </summary>
        private MimicClip PickClip(ulong owner, MimicClip avoid)
        {
            var clips = store.ClipsOf(owner);
            if (clips.Count == 0) return null;

            // `avoid` keeps a follow-up from picking the clip it follows.
            var fresh = clips.Where(c => c != avoid && !recentlyPlayed.Contains((c.Owner, c.Id))).ToList();
            if (fresh.Count > 0) return fresh[UnityEngine.Random.Range(0, fresh.Count)];

            // All recently played: take the least recent one.
            return clips.OrderBy(c => recentlyPlayed.IndexOf((c.Owner, c.Id))).First();
        }

        private void PlayWithVariation(EnemyAI enemy, MimicClip clip)
        {
            var variation = Cfg.PitchVariation.Value;
            var pitch = 1f + UnityEngine.Random.Range(-variation, variation);
            var volume = UnityEngine.Random.Range(Mathf.Min(Cfg.MinVolume.Value, 1f), 1f);

            var start = 0;
            var length = clip.SampleCount;
            var minLength = (int)(0.8f * clip.SampleRate);
            // Only clips longer than 1.6 s are cut. A fragment is at least 0.8 s and at least 40%
            // of the clip, up to the whole clip. For 48,000 samples at 16,000 Hz, the length falls
            // in 19,200..48,000.
            if (clip.SampleCount > minLength * 2 && UnityEngine.Random.value < Cfg.FragmentChance.Value)
            {
                length = UnityEngine.Random.Range(Mathf.Max(minLength, (int)(clip.SampleCount * 0.4f)), clip.SampleCount + 1);
                // Integer Random.Range excludes its upper bound, hence the +1 here and above.
                start = UnityEngine.Random.Range(0, clip.SampleCount - length + 1);
            }

            HostBroadcastPlay(enemy, clip, pitch, volume, start, length);
        }

        /// <summary>Sometimes the same enemy speaks again after a gap: the same clip, or another by its owner.</summary>
        private IEnumerator FollowUp(EnemyAI enemy, MimicClip previous, float gap)
        {
            // Waits the clip's unpitched duration plus the gap. Stops if the enemy died or the
            // clip was withdrawn meanwhile.
            yield return new WaitForSeconds(previous.Duration + gap);
            if (enemy == null || enemy.isEnemyDead || store.Get(previous.Owner, previous.Id) == null) yield break;

            // Sometimes the same clip again, sometimes another recording by its owner.
            var next = UnityEngine.Random.value < 0.5f ? previous : (PickClip(previous.Owner, previous) ?? previous);
            PlayWithVariation(enemy, next);
        }

        /// <summary>
        /// Reassembly state for one (kind, owner, id). Got marks the chunk indices received and
        /// Received counts them. Started lets Update expire the transfer after 60 s.
        /// </summary>
        private sealed class PendingTransfer
        {
            public int Total;
            public int Count;
            public int SampleRate;
            public int Received;
            public byte[] Data;
            public bool[] Got;
            public float Started;
        }

        /// <summary>
        /// One of our own uploads: its id for withdrawal and its saved file for deletion.
        /// </summary>
        private readonly struct OwnClip
        {
            public readonly uint Id;
            public readonly string Path;

            public OwnClip(uint id, string path)
            {
                Id = id;
                Path = path;
            }
        }

        /// <summary>
        /// A play message held until its clip arrives. Received dates it for the 8 s expiry.
        /// </summary>
        private sealed class PendingPlay
        {
            public ulong EnemyId;
            public ulong Owner;
            public uint ClipId;
            public float Pitch;
            public float Volume;
            public float Received;
            public int Start;
            public int Length;
        }
    }
}
