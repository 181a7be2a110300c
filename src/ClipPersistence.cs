using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace LethalMimics;

/// <summary>
/// Your own clips, kept on disk in the same format they travel over the wire, so they can be
/// re-uploaded when you join a lobby. Written under %LOCALAPPDATA%, outside the mod profile,
/// so exporting or sharing a profile never packages up your voice.
/// </summary>
internal static class ClipPersistence
{
    private const uint Magic = 0x314D414C; // "LAM1"

    public readonly struct SavedClip(string path, int sampleRate, byte[] encoded)
    {
        public readonly string Path = path;
        public readonly int SampleRate = sampleRate;
        public readonly byte[] Encoded = encoded;
    }

    private static string Folder => Path.Combine(MimicConfig.DataDir, "clips");

    public static string? Save(int sampleRate, byte[] encoded)
    {
        try
        {
            Directory.CreateDirectory(Folder);
            // The UTC timestamp with milliseconds makes ordinal name order equal save order, which
            // LoadAll relies on when pruning.
            var path = Path.Combine(Folder, $"{DateTime.UtcNow:yyyyMMdd_HHmmss_fff}.lamc");
            // File layout is magic, sample rate, byte count, then the mu-law bytes, matching what
            // LoadAll reads back.
            using var w = new BinaryWriter(File.Create(path));
            w.Write(Magic);
            w.Write(sampleRate);
            w.Write(encoded.Length);
            w.Write(encoded);
            return path;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning("Could not save clip: " + ex.Message);
            // Failure is logged and reported as null, never thrown.
            return null;
        }
    }

    public static List<SavedClip> LoadAll(int max)
    {
        var result = new List<SavedClip>();
        if (!Directory.Exists(Folder))
        {
            return result;
        }

        var files = Directory.GetFiles(Folder, "*.lamc")
            .OrderBy(f => f, StringComparer.Ordinal)
            .ToList();

        // prune the oldest so the folder never grows unbounded
        while (files.Count > max)
        {
            // Even if the delete fails, the file leaves the list, so the cap still applies to what
            // is loaded.
            Delete(files[0]);
            files.RemoveAt(0);
        }

        foreach (var path in files)
        {
            try
            {
                using var r = new BinaryReader(File.OpenRead(path));
                if (r.ReadUInt32() != Magic)
                {
                    continue;
                }

                var rate = r.ReadInt32();
                var length = r.ReadInt32();
                // Files with an out-of-range header are skipped silently, so a corrupt length
                // never drives a huge allocation.
                if (rate is < 4000 or > 48000 || length <= 0 || length > 1440000)
                {
                    continue;
                }

                // A truncated file yields fewer bytes than the header claims, not an error.
                result.Add(new SavedClip(path, rate, r.ReadBytes(length)));
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"Skipping unreadable clip {Path.GetFileName(path)}: {ex.Message}");
            }
        }

        return result;
    }

    public static void Delete(string? path)
    {
        // A null or empty path is a no-op. Failures are logged, not thrown.
        if (string.IsNullOrEmpty(path))
        {
            return;
        }

        try
        {
            File.Delete(path);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"Could not delete clip {path}: {ex.Message}");
        }
    }
}
