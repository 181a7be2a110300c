/*
 * Prepares recorded audio for storage and transfer and turns it back into samples. Multi-channel
 * input is averaged to mono, resampled, trimmed of quiet ends, peak-normalized and encoded as one
 * mu-law byte per sample. Decoding reads a 256-entry table built once, so each decoded sample is a
 * single array lookup. Normalize and ApplyFades change the array they are given. The other helpers
 * return a new array, or the input array itself when they have nothing to do.
 */
using System;

namespace LethalMimics;

internal static class AudioCodec
{
    /// <summary>
    /// Added to the magnitude before encoding and removed after decoding, so LinearToMuLaw and
    /// BuildDecodeTable must use the same value.
    /// </summary>
    private const int MuLawBias = 132;
    /// <summary>
    /// Clamping here keeps magnitude plus bias at most 32635 + 132 = 32767, so the exponent search
    /// never needs a bit above 0x4000.
    /// </summary>
    private const int MuLawClip = 32635;

    /// <summary>Mix interleaved multi-channel audio down to mono.</summary>
    public static float[] Downmix(float[] interleaved, int channels)
    {
        // Zero or negative counts also take this path and hand back the caller's own array, not a
        // copy.
        if (channels <= 1)
        {
            return interleaved;
        }

        // Integer division drops a trailing partial frame: 10 samples at 3 channels give 3 frames,
        // and the last sample is ignored.
        var frames = interleaved.Length / channels;
        var mono = new float[frames];
        for (var f = 0; f < frames; f++)
        {
            var sum = 0f;
            for (var c = 0; c < channels; c++)
            {
                sum += interleaved[(f * channels) + c];
            }

            mono[f] = sum / channels;
        }

        return mono;
    }

    /// <summary>
    /// Downsample by averaging over each source window (box filter). Linear interpolation
    /// instead would alias high frequencies straight into the audible range. Upsampling
    /// uses interpolation, where extra bandwidth can only be what was already captured.
    /// </summary>
    public static float[] Resample(float[] src, int srcRate, int dstRate)
    {
        // Returns the same array instance, not a copy.
        if (srcRate == dstRate || src.Length == 0)
        {
            return src;
        }

        var ratio = (double)srcRate / dstRate;
        // For example, 48000 to 16000 gives a ratio of 3, so 4800 source samples become 1600.
        var dstLen = (int)(src.Length / ratio);
        var dst = new float[dstLen];

        if (ratio > 1)
        {
            for (var i = 0; i < dstLen; i++)
            {
                // Output i averages source window [i*ratio, (i+1)*ratio). With ratio 3, output 2
                // averages source samples 6 to 8.
                var start = (int)(i * ratio);
                var end = Math.Min(src.Length, (int)((i + 1) * ratio));
                // Guarantees at least one sample, so the division below is never by zero.
                if (end <= start)
                {
                    end = start + 1;
                }

                var sum = 0f;
                for (var j = start; j < end; j++)
                {
                    sum += src[j];
                }

                dst[i] = sum / (end - start);
            }
        }
        else
        {
            for (var i = 0; i < dstLen; i++)
            {
                var pos = i * ratio;
                var idx = (int)pos;
                // Clamped to the last sample so the final positions never read past the end. With
                // ratio 0.5, output 3 sits at 1.5, halfway between src[1] and src[2].
                var next = Math.Min(idx + 1, src.Length - 1);
                var frac = (float)(pos - idx);
                dst[i] = src[idx] + ((src[next] - src[idx]) * frac);
            }
        }

        return dst;
    }

    /// <summary>Cut leading and trailing silence so only actual speech is kept.</summary>
    public static float[] TrimSilence(float[] s, int rate, float threshold = 0.012f, float padSeconds = 0.12f)
    {
        // At 16000 Hz this gives 160-sample windows. Max(1, ...) keeps the window non-zero for
        // rates under 100.
        var window = Math.Max(1, rate / 100); // 10 ms
        var windows = s.Length / window;
        if (windows == 0)
        {
            return s;
        }

        var first = -1;
        var last = -1;
        for (var w = 0; w < windows; w++)
        {
            var sum = 0f;
            for (var i = w * window; i < (w + 1) * window; i++)
            {
                sum += Math.Abs(s[i]);
            }

            // The mean absolute amplitude of the window decides speech versus silence.
            if (sum / window > threshold)
            {
                if (first < 0)
                {
                    first = w;
                }

                last = w;
            }
        }

        if (first < 0)
        {
            // A recording with no window above the threshold yields a zero-length clip.
            return Array.Empty<float>();
        }

        // At 16000 Hz and 0.12 s, 1920 samples are kept on each side of the speech, clamped to the
        // array bounds.
        var pad = (int)(padSeconds * rate);
        var begin = Math.Max(0, (first * window) - pad);
        var end = Math.Min(s.Length, ((last + 1) * window) + pad);
        var result = new float[end - begin];
        Array.Copy(s, begin, result, 0, result.Length);
        return result;
    }

    /// <summary>
    /// Scale the clip so its loudest sample reaches <paramref name="targetPeak"/>. Capped so a
    /// recording of pure silence or faint noise is not blown up into loud static.
    /// </summary>
    public static void Normalize(float[] s, float targetPeak = 0.9f, float maxGain = 4f)
    {
        var peak = 0f;
        foreach (var v in s)
        {
            peak = Math.Max(peak, Math.Abs(v));
        }

        if (peak < 0.0001f)
        {
            return;
        }

        // A peak of 0.3 gets gain 3 and reaches 0.9. A peak of 0.1 would need 9, so it is capped
        // at 4 and reaches only 0.4.
        var gain = Math.Min(maxGain, targetPeak / peak);
        for (var i = 0; i < s.Length; i++)
        {
            s[i] *= gain;
        }
    }

    /// <summary>Short linear fades at both ends so cuts never pop.</summary>
    public static void ApplyFades(float[] s, int fadeSamples)
    {
        // Limited to half the length so the two ramps never overlap: a 160-sample fade on 100
        // samples uses 50.
        var n = Math.Min(fadeSamples, s.Length / 2);
        for (var i = 0; i < n; i++)
        {
            // Gain rises from 0 at each outer sample to (n-1)/n, so the first and last samples
            // become silent.
            var g = i / (float)n;
            s[i] *= g;
            s[s.Length - 1 - i] *= g;
        }
    }

    public static byte[] EncodeMuLaw(float[] samples)
    {
        var bytes = new byte[samples.Length];
        for (var i = 0; i < samples.Length; i++)
        {
            var v = samples[i];
            if (v > 1f)
            {
                v = 1f;
            }
            else if (v < -1f)
            {
                v = -1f;
            }

            // Input is clamped to [-1, 1] first, so 1.0 maps to 32767 and the int stays in 16-bit
            // range.
            bytes[i] = LinearToMuLaw((int)(v * 32767f));
        }

        return bytes;
    }

    /// <summary>
    /// The caller must keep offset + count within the byte array.
    /// </summary>
    public static float[] DecodeMuLaw(byte[] bytes, int offset, int count)
    {
        var result = new float[count];
        for (var i = 0; i < count; i++)
        {
            result[i] = MuLawDecodeTable[bytes[offset + i]];
        }

        return result;
    }

    private static readonly float[] MuLawDecodeTable = BuildDecodeTable();

    private static byte LinearToMuLaw(int sample)
    {
        var sign = sample < 0 ? 0x80 : 0x00;
        if (sign != 0)
        {
            sample = -sample;
        }

        if (sample > MuLawClip)
        {
            sample = MuLawClip;
        }

        sample += MuLawBias;

        var exponent = 7;
        // Finds the highest set bit from 0x4000 down. For a sample of 1000 plus bias, 1132, the
        // search stops at 0x400 with exponent 3.
        for (var mask = 0x4000; (sample & mask) == 0 && exponent > 0; exponent--, mask >>= 1)
        {
        }

        // Keeps the four bits below the leading one: (1132 >> 6) & 0x0F = 1.
        var mantissa = (sample >> (exponent + 3)) & 0x0F;
        // The stored byte is the bitwise complement, so 1000 encodes as ~0x31 = 0xCE.
        return (byte)~(sign | (exponent << 4) | mantissa);
    }

    private static float[] BuildDecodeTable()
    {
        var table = new float[256];
        for (var i = 0; i < 256; i++)
        {
            var u = ~i & 0xFF;
            var sign = u & 0x80;
            var exponent = (u >> 4) & 0x07;
            // Rebuilds the magnitude from the mantissa and exponent. For 0xCE, u = 0x31, and ((1
            // << 3) + 132) << 3 = 1120; minus the bias gives 988, close to the encoded 1000.
            var value = (((u & 0x0F) << 3) + MuLawBias) << exponent;
            value -= MuLawBias;
            table[i] = (sign != 0 ? -value : value) / 32768f;
        }

        return table;
    }
}
