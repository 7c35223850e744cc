using System.Collections.Generic;
using UnityEngine;

namespace MegabonkSteve;

// Box models skinned the block game's way: each part is a box whose faces read from one entity
// texture in the standard box layout.
internal static class EnemySkins
{
    private static readonly Dictionary<Texture2D, Material> mats = new();

    // An unlit cutout material for tex, or null when the game has no unlit shader.
    public static Material MatFor(Texture2D tex)
    {
        if (mats.TryGetValue(tex, out var mat)) return mat;
        var sh = Shader.Find("Unlit/Transparent Cutout");
        if (sh == null) sh = Shader.Find("Unlit/Texture");
        if (sh != null) mat = Keep.It(new Material(sh) { mainTexture = tex });
        return mats[tex] = mat;
    }

    /// A box part under parent, pivoted at pivot and centred at offset from it, both in texels of px
    /// units. uvSize (w, h, d) and (u, v) place its faces in tex, v from the top: top and bottom at
    /// (u + d, v), then the right, front, left and back sides at (u, v + d). +z is the front and
    /// mirror flips each face's U.
    public static Transform Part(Transform parent, string name, Vector3 pivot, Vector3 offset, Vector3 size, Vector3 uvSize,
        int u, int v, Texture2D tex, Material mat, float px, bool mirror = false)
    {
        var t = new GameObject(name).transform;
        t.SetParent(parent, false);
        t.localPosition = pivot * px;
        var o = offset * px;
        var e = size * (px / 2f);
        var verts = new Il2CppSystem.Collections.Generic.List<Vector3>();
        var uvs = new Il2CppSystem.Collections.Generic.List<Vector2>();
        var tris = new Il2CppSystem.Collections.Generic.List<int>();
        Vector3 P(float x, float y, float z) => o + new Vector3(x * e.x, y * e.y, z * e.z);
        // Corners run top left, top right, bottom right, bottom left as seen from outside.
        void Face(Vector3 a, Vector3 b, Vector3 c, Vector3 d, float x, float y, float fw, float fh)
        {
            int i = verts.Count;
            verts.AddRange(new[] { a, b, c, d });
            float u0 = x / tex.width, u1 = (x + fw) / tex.width, vt = 1f - y / tex.height, vb = 1f - (y + fh) / tex.height;
            if (mirror) (u0, u1) = (u1, u0);
            uvs.AddRange(new[] { new Vector2(u0, vt), new Vector2(u1, vt), new Vector2(u1, vb), new Vector2(u0, vb) });
            tris.AddRange(new[] { i, i + 1, i + 2, i, i + 2, i + 3 });
        }
        float w = uvSize.x, h = uvSize.y, dp = uvSize.z;
        Face(P(1, 1, -1), P(1, 1, 1), P(1, -1, 1), P(1, -1, -1), u, v + dp, dp, h);
        Face(P(1, 1, 1), P(-1, 1, 1), P(-1, -1, 1), P(1, -1, 1), u + dp, v + dp, w, h);
        Face(P(-1, 1, 1), P(-1, 1, -1), P(-1, -1, -1), P(-1, -1, 1), u + dp + w, v + dp, dp, h);
        Face(P(-1, 1, -1), P(1, 1, -1), P(1, -1, -1), P(-1, -1, -1), u + 2 * dp + w, v + dp, w, h);
        Face(P(1, 1, -1), P(-1, 1, -1), P(-1, 1, 1), P(1, 1, 1), u + dp, v, w, dp);
        Face(P(1, -1, 1), P(-1, -1, 1), P(-1, -1, -1), P(1, -1, -1), u + dp + w, v, w, dp);
        t.gameObject.AddComponent<MeshFilter>().sharedMesh = McStations.MakeMesh(verts, uvs, tris);
        t.gameObject.AddComponent<MeshRenderer>().sharedMaterial = mat;
        return t;
    }
}
