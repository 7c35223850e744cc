using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace MegabonkSteve;

// The block game's textures and sounds, read from the assets folder beside the mod's dll.
internal static class McAssets
{
    public static readonly string Root = Path.Combine(Path.GetDirectoryName(typeof(McAssets).Assembly.Location), "assets");
    private static readonly Dictionary<string, Texture2D> textures = new();

    // Null when the file is missing; either way the answer is cached.
    public static Texture2D Tex(string path)
    {
        if (textures.TryGetValue(path, out var tex)) return tex;
        var file = Path.Combine(Root, "textures", path + ".png");
        if (File.Exists(file))
        {
            tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            ImageConversion.LoadImage(tex, File.ReadAllBytes(file));
            tex.filterMode = FilterMode.Point;
            Keep.It(tex);
        }
        return textures[path] = tex;
    }
}

internal static class Keep
{
    // Runtime objects would otherwise be unloaded with the scene that was open when they were made.
    public static T It<T>(T o) where T : Object
    {
        o.hideFlags |= HideFlags.DontUnloadUnusedAsset;
        return o;
    }
}
