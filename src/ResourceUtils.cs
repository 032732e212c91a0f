/*
 * Loads PNG images embedded as manifest resources in the executing assembly and turns them into
 * Unity sprites with a chosen filter mode, border and pixels-per-unit.
 */
using System.Reflection;
using UnityEngine;

namespace UltimateChickenSpider;

public static class ResourceUtils
{
#pragma warning disable CS0618
    /// <summary>
    /// This overload fixes the pivot at the sprite's centre (0.5, 0.5) and passes scale on as
    /// pixels per unit.
    /// </summary>
    internal static Sprite LoadSpriteResource(string spritePath, FilterMode filterMode = FilterMode.Bilinear, Vector4 border = default, float scale = 100f)
        => LoadSpriteResource(spritePath, new Vector2(0.5f, 0.5f), filterMode, border, scale);
    
    private static Sprite LoadSpriteResource(string spritePath, Vector2 pivot, FilterMode filterMode = FilterMode.Bilinear, Vector4 border = default, float ppu = 100f)
    {
        // A spritePath of "Icons.Play" resolves to UltimateChickenSpider.Resources.Icons.Play.png;
        // a missing resource returns null rather than throwing.
        var path = $"UltimateChickenSpider.Resources.{spritePath}.png";
        var assembly = Assembly.GetExecutingAssembly();
        using var stream = assembly.GetManifestResourceStream(path);
        if (stream == null) return null;
        var buffer = new byte[stream.Length];
        stream.Read(buffer, 0, buffer.Length);
        // The 2x2 size is only a starting size, since LoadImage resizes the texture to the decoded
        // image; its true argument marks the texture non-readable after upload.
        var texture2D = new Texture2D(2, 2);
        texture2D.LoadImage(buffer, true);
        texture2D.wrapMode = TextureWrapMode.Clamp;
        var sprite = Sprite.Create(texture2D, new Rect(0.0f, 0.0f, texture2D.width, texture2D.height), pivot,
            ppu, 0, SpriteMeshType.FullRect, border);
        sprite.texture.filterMode = filterMode;
        return sprite;
    }
}
