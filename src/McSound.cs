/*
 * Plays sound events by name, decoding each Ogg Vorbis file once with NVorbis into an AudioClip
 * that is kept in a dictionary. Play gives flat sound and PlayAt full 3D sound at a point; both
 * play on a new GameObject of their own.
 */
using System.Collections.Generic;
using System.IO;
using NVorbis;
using UnityEngine;

namespace MegabonkSteve;

// Sound events by the block game's names: "block.chest.locked" is assets/sounds/block/chest/locked.ogg.
internal static class McSound
{
    private static readonly Dictionary<string, AudioClip> clips = new();

    public static void Play(string name, float volume = 1f, float pitch = 1f) => Spawn(name, Vector3.zero, 0f, volume, pitch);

    public static void PlayAt(string name, Vector3 pos, float volume, float pitch) => Spawn(name, pos, 1f, volume, pitch);

    private static void Spawn(string name, Vector3 pos, float spatial, float volume, float pitch)
    {
        var clip = Clip(name);
        if (clip == null) return;
        var go = new GameObject("snd " + name);
        go.transform.position = pos;
        var src = go.AddComponent<AudioSource>();
        src.clip = clip;
        src.volume = volume;
        src.pitch = pitch;
        src.spatialBlend = spatial;
        src.Play();
        // The object is destroyed when the clip has played through: at pitch 2 a 1 s clip ends
        // after 0.5 s.
        Object.Destroy(go, clip.length / pitch);
    }

    private static AudioClip Clip(string name)
    {
        if (clips.TryGetValue(name, out var clip)) return clip;
        var file = Path.Combine(McAssets.Root, "sounds", name.Replace('.', '/') + ".ogg");
        if (File.Exists(file))
        {
            using var ogg = new VorbisReader(file);
            // TotalSamples counts per channel, so the buffer holds that many frames of interleaved
            // channel values.
            var data = new float[ogg.TotalSamples * ogg.Channels];
            ogg.ReadSamples(data, 0, data.Length);
            clip = Keep.It(AudioClip.Create(name, (int)ogg.TotalSamples, ogg.Channels, ogg.SampleRate, false));
            clip.SetData(data, 0);
        }
        // A missing file is cached as null too, so the disk is checked only once and later plays
        // of that name are silent.
        return clips[name] = clip;
    }
}
