/*
 * Spawns small coloured cubes that drift and shrink. Puffs and Swirl both go through Spawn, which
 * gives each cube its own tinted copy of the material and adds it to a shared list; Tick, called
 * once a frame, moves and shrinks the cubes and destroys them when their life ends.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MegabonkSteve;

// Small coloured cubes that drift and shrink away: puffs when a station is used, glyphs over a
// ready table.
internal static class Fx
{
    private class Bit
    {
        public Transform t;
        public Vector3 vel;
        public float born, life;
    }

    private static readonly List<Bit> bits = new();

    public static void Puffs(Vector3 pos, Color color, int count, float speed, float life)
    {
        // Each cube's velocity has a sideways part between -speed and speed and an upward part
        // between 0 and speed, so puffs never sink.
        for (int i = 0; i < count; i++)
            Spawn(pos, new Vector3(Random.Range(-1f, 1f), Random.value, Random.Range(-1f, 1f)) * speed, color, 0.25f, life);
    }

    public static void Swirl(Vector3 pos, Color color) => Spawn(pos, Vector3.up * 0.6f, color, 0.18f, 1.5f);

    private static void Spawn(Vector3 pos, Vector3 vel, Color color, float size, float life)
    {
        var tex = Texture2D.whiteTexture;
        var baseMat = EnemySkins.MatFor(tex);
        if (baseMat == null) return;
        var mat = new Material(baseMat) { color = color };
        var t = EnemySkins.Part(null, "fx", Vector3.zero, Vector3.zero, Vector3.one, Vector3.one, 0, 0, tex, mat, size);
        t.position = pos;
        bits.Add(new Bit { t = t, vel = vel, born = Time.time, life = life });
    }

    public static void Tick()
    {
        for (int i = bits.Count - 1; i >= 0; i--)
        {
            var b = bits[i];
            // k is the fraction of its life a cube has used: 0.75 s into a 1.5 s life it is 0.5,
            // so the cube is at half scale.
            float k = (Time.time - b.born) / b.life;
            // A cube already destroyed elsewhere is only dropped from the list.
            if (b.t == null || k >= 1f)
            {
                if (b.t != null) Object.Destroy(b.t.gameObject);
                bits.RemoveAt(i);
                continue;
            }
            b.t.position = b.t.position + b.vel * Time.deltaTime;
            b.t.localScale = Vector3.one * (1f - k);
        }
    }
}
