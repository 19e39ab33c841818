using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace Bellero.Building;

// Hue shift for a piece's lights, particles, material colours and textures, so that a copied
// vanilla piece reads as its own.
internal static class Tint
{
    public static Color Hue(Color c, float hue)
    {
        Color.RGBToHSV(c, out _, out float sat, out float val);
        // Colours with saturation below 0.15 keep their hue, since a hue change would hardly show
        // on them and would tint whites.
        if (sat < 0.15f) return c; // near-grey stays put - the white bulbs, the metal
        var shifted = Color.HSVToRGB(hue, sat, val);
        shifted.a = c.a;
        return shifted;
    }

    private static Gradient Hue(Gradient g, float hue)
    {
        // The alpha keys and key times are kept, so only colour changes along the gradient.
        var shifted = new Gradient { mode = g.mode };
        shifted.SetKeys(g.colorKeys.Select(k => new GradientColorKey(Hue(k.color, hue), k.time)).ToArray(), g.alphaKeys);
        return shifted;
    }

    private static ParticleSystem.MinMaxGradient Hue(ParticleSystem.MinMaxGradient g, float hue)
    {
        g.colorMin = Hue(g.colorMin, hue);
        g.colorMax = Hue(g.colorMax, hue);
        g.color = Hue(g.color, hue);
        if (g.gradientMin != null) g.gradientMin = Hue(g.gradientMin, hue);
        if (g.gradientMax != null) g.gradientMax = Hue(g.gradientMax, hue);
        if (g.gradient != null) g.gradient = Hue(g.gradient, hue);
        return g;
    }

    /// <summary>
    /// Keyed by source and hue, so pieces sharing a material share one tinted copy and are not
    /// copied again.
    /// </summary>
    private static readonly Dictionary<(Material src, float hue, bool effect), Material> Mats = new Dictionary<(Material src, float hue, bool effect), Material>();

    // Lights and particles are shifted in place. Renderers get shifted copies of their materials.
    // The body renderer has only its colours and emission textures shifted.
    public static void Recolour(GameObject go, Renderer body, float hue)
    {
        foreach (var l in go.GetComponentsInChildren<Light>(true)) l.color = Hue(l.color, hue);

        // Start colours and gradients. The gradient form keeps its time markers.
        foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
        {
            var main = ps.main;
            main.startColor = Hue(main.startColor, hue);
            var overLifetime = ps.colorOverLifetime;
            // The colour is shifted only when colourOverLifetime is enabled. Assigning through the
            // module writes to the particle system.
            if (overLifetime.enabled) overLifetime.color = Hue(overLifetime.color, hue);
        }

        // Without a graphics device, there are no materials or textures to copy.
        if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return;

        // A null material slot is kept as it is, so the slot count and order stay unchanged.
        foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            r.sharedMaterials = r.sharedMaterials.Select(m =>
                m ? TintedMaterial(m, r != body, hue) : m).ToArray();
    }

    // Returns a cached copy of the material with its colour properties shifted. Effect renderers
    // also get all their textures shifted. The body gets only its emission textures shifted.
    private static Material TintedMaterial(Material m, bool effect, float hue)
    {
        if (Mats.TryGetValue((m, hue, effect), out var mat)) return mat;

        var copy = new Material(m) { name = m.name + "_tint" };
        var sh = copy.shader;
        for (int i = 0; i < sh.GetPropertyCount(); i++)
        {
            var name = sh.GetPropertyName(i);
            var type = sh.GetPropertyType(i);
            if (type == ShaderPropertyType.Color)
                copy.SetColor(name, Hue(copy.GetColor(name), hue));
            else if (type == ShaderPropertyType.Texture && (effect || name.Contains("Emission")))
                if (copy.GetTexture(name) is Texture2D src) copy.SetTexture(name, TintedTexture(src, hue));
        }
        Mats[(m, hue, effect)] = copy;
        return copy;
    }

    private static readonly Dictionary<(Texture src, float hue), Texture> Texs = new Dictionary<(Texture src, float hue), Texture>();

    // The texture is read back through a render target, because a shared texture's pixels are
    // not readable directly.
    private static Texture TintedTexture(Texture2D src, float hue)
    {
        if (Texs.TryGetValue((src, hue), out var t)) return t;

        // The sRGB read-write setting makes the blit and read-back keep the colours as authored.
        var target = RenderTexture.GetTemporary(src.width, src.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
        // The previously active target is restored after reading, so other rendering is not left
        // pointing at the temporary target.
        var previous = RenderTexture.active;
        Graphics.Blit(src, target);
        RenderTexture.active = target;

        var copy = new Texture2D(src.width, src.height, TextureFormat.RGBA32, true)
            { name = src.name + "_tint", wrapMode = src.wrapMode, filterMode = src.filterMode };
        copy.ReadPixels(new Rect(0, 0, src.width, src.height), 0, 0);
        RenderTexture.active = previous;
        RenderTexture.ReleaseTemporary(target);

        var px = copy.GetPixels();
        // Hue is applied per pixel on the CPU, so the cost grows with texture size. The cache
        // keeps this to once per texture and hue.
        for (int i = 0; i < px.Length; i++) px[i] = Hue(px[i], hue);
        copy.SetPixels(px);
        copy.Apply(updateMipmaps: true);

        Texs[(src, hue)] = copy;
        return copy;
    }
}
