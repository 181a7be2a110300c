// Stand-in for the game's voice chat, Dissonance (DissonanceVoip.dll) and the NAudio WaveFormat it
// bundles, not Dissonance itself: DissonanceComms with IsMuted, recorded-audio subscribers and voice
// activation listeners. Its microphone plays a WAV file (PlayMicrophoneFile: 16-bit PCM or 32-bit float,
// the file's own rate and channels) at real-time pace, frame by frame, then silence; voice activation
// runs while the file plays and the local player is not muted.
using System;
using System.Collections.Generic;
using System.IO;
using Dissonance.Audio.Capture;
using Dissonance.VAD;
using NAudio.Wave;
using UnityEngine;

namespace NAudio.Wave
{
    public sealed class WaveFormat(int sampleRate, int channels)
    {
        public int SampleRate { get; } = sampleRate;
        public int Channels { get; } = channels;
    }
}

namespace Dissonance.Audio.Capture
{
    public interface IMicrophoneSubscriber
    {
        void ReceiveMicrophoneData(ArraySegment<float> buffer, WaveFormat format);

        void Reset();
    }
}

namespace Dissonance.VAD
{
    public interface IVoiceActivationListener
    {
        void VoiceActivationStart();

        void VoiceActivationStop();
    }
}

namespace Dissonance
{
    public sealed class DissonanceComms : MonoBehaviour
    {
        private readonly List<IMicrophoneSubscriber> subscribers = new List<IMicrophoneSubscriber>();
        private readonly List<IVoiceActivationListener> listeners = new List<IVoiceActivationListener>();
        private WaveFormat format = new WaveFormat(48000, 1);
        private float[] file = Array.Empty<float>();
        private int position;
        private double owedFrames;
        private bool speaking;

        public bool IsMuted { get; set; }

        public void SubscribeToRecordedAudio(IMicrophoneSubscriber listener) => subscribers.Add(listener);

        public void SubcribeToVoiceActivation(IVoiceActivationListener listener) => listeners.Add(listener);

        /// <summary>The host's side: the microphone plays this WAV file from now on, then silence.</summary>
        public void PlayMicrophoneFile(string path)
        {
            using var r = new BinaryReader(File.OpenRead(path));
            r.ReadBytes(12); // RIFF, size, WAVE
            int channels = 1, rate = 48000, bits = 16, kind = 1;
            while (true)
            {
                var id = new string(r.ReadChars(4));
                var size = r.ReadInt32();
                if (id == "fmt ")
                {
                    kind = r.ReadInt16();
                    channels = r.ReadInt16();
                    rate = r.ReadInt32();
                    r.ReadBytes(6);
                    bits = r.ReadInt16();
                    r.ReadBytes(size - 16);
                }
                else if (id == "data")
                {
                    var bytes = r.ReadBytes(size);
                    var samples = new float[bytes.Length / (bits / 8)];
                    for (var i = 0; i < samples.Length; i++)
                        samples[i] = kind == 3 && bits == 32 ? BitConverter.ToSingle(bytes, i * 4) : BitConverter.ToInt16(bytes, i * 2) / 32768f;
                    format = new WaveFormat(rate, channels);
                    file = samples;
                    position = 0;
                    return;
                }
                else
                {
                    r.ReadBytes(size + (size & 1));
                }
            }
        }

        private void Update()
        {
            owedFrames += Time.deltaTime * format.SampleRate;
            var frames = (int)owedFrames;
            owedFrames -= frames;
            var talking = !IsMuted && position < file.Length;
            if (talking && !speaking) SetSpeaking(true);

            var buffer = new float[frames * format.Channels];
            var fromFile = Math.Max(0, Math.Min(buffer.Length, file.Length - position));
            Array.Copy(file, position, buffer, 0, fromFile);
            position += fromFile;
            foreach (var s in subscribers.ToArray()) s.ReceiveMicrophoneData(new ArraySegment<float>(buffer), format);

            if (speaking && (!talking || position >= file.Length)) SetSpeaking(false);
        }

        private void SetSpeaking(bool value)
        {
            speaking = value;
            foreach (var l in listeners.ToArray())
                if (value) l.VoiceActivationStart();
                else l.VoiceActivationStop();
        }
    }
}
