using System.Collections.Generic;
using UnityEngine;

namespace Leash;

// Картинки мода, вшитые в сборку (Leash.art.<имя>.png): текстуры и значки по имени.
// Нет картинки — null, и вызывающий рисует свою.
internal static class Art
{
    static readonly Dictionary<string, Texture2D> textures = new();
    static readonly Dictionary<string, Sprite> sprites = new();

    internal static Texture2D Texture(string name, bool repeat)
    {
        string key = name + (repeat ? "#repeat" : "");
        if (textures.TryGetValue(key, out var known)) return known;
        Texture2D texture = null;
        using (var stream = typeof(Art).Assembly.GetManifestResourceStream("Leash.art." + name + ".png"))
            if (stream != null)
            {
                var bytes = new byte[stream.Length];
                stream.ReadExactly(bytes);
                texture = new Texture2D(2, 2, TextureFormat.RGBA32, mipChain: true) { name = name };
                if (ImageConversion.LoadImage(texture, bytes)) texture.wrapMode = repeat ? TextureWrapMode.Repeat : TextureWrapMode.Clamp;
                else texture = null;
            }
        return textures[key] = texture;
    }

    internal static Sprite Sprite(string name)
    {
        if (sprites.TryGetValue(name, out var known)) return known;
        var texture = Texture(name, false);
        var sprite = texture == null ? null : UnityEngine.Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f);
        return sprites[name] = sprite;
    }

    // Kind.Chains shares Lasso's value, so the names come from this list and not from ToString.
    static readonly string[] Names = { "rope", "strap", "chain", "lasso" };

    internal static string IconOf(Kind kind) => "icon_" + Names[(int)kind];

    internal static Texture2D Of(Kind kind) => Texture("tex_" + Names[(int)kind], true);

    // One repeat of the texture wraps once around the rope, so it covers the circumference times
    // the texture's height over its width (the drawn rope texture is square).
    internal static float TileLength(Kind kind, float radius)
    {
        var texture = Of(kind);
        float aspect = texture != null ? (float)texture.height / texture.width : 1f;
        return Mathf.Max(2f * Mathf.PI * radius * aspect, 0.001f);
    }
}
