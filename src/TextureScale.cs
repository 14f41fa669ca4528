using System;
using UnityEngine;

/// <summary>
/// Resizes a texture in place.
/// </summary>
public class TextureScale
{
    /// <summary>
    /// Bilinear sampling: each new pixel's centre is mapped back onto the source and mixed from the
    /// four source pixels around it.
    /// </summary>
    public static void Bilinear(Texture2D tex, int width, int height)
    {
        int srcWidth = tex.width;
        int srcHeight = tex.height;
        Color[] src = tex.GetPixels();
        Color[] dst = new Color[width * height];

        for (int y = 0; y < height; y++)
        {
            float sy = Math.Clamp((y + 0.5f) * srcHeight / height - 0.5f, 0, srcHeight - 1);
            int y0 = (int)sy;
            int y1 = Math.Min(y0 + 1, srcHeight - 1);
            for (int x = 0; x < width; x++)
            {
                float sx = Math.Clamp((x + 0.5f) * srcWidth / width - 0.5f, 0, srcWidth - 1);
                int x0 = (int)sx;
                int x1 = Math.Min(x0 + 1, srcWidth - 1);
                Color bottom = lerp(src[y0 * srcWidth + x0], src[y0 * srcWidth + x1], sx - x0);
                Color top = lerp(src[y1 * srcWidth + x0], src[y1 * srcWidth + x1], sx - x0);
                dst[y * width + x] = lerp(bottom, top, sy - y0);
            }
        }

        tex.Resize(width, height);
        tex.SetPixels(dst);
        tex.Apply();
    }

    static Color lerp(Color a, Color b, float t)
    {
        return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
    }
}
