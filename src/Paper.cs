using System.Collections.Generic;
using UnityEngine;

namespace Wanted;

/// <summary>
/// A notice's sheet, as a texture: darker around the edges, mottled through the middle, an
/// ink mark for the kind of notice. Made into a material for the board and for the paper
/// itself.
/// </summary>
internal static class Paper {
    // pages' size in Unity metres
    public const float Width = 0.33f;
    public const float Height = 0.42f;

    // the sheet texture's size in pixels
    private const int W = 120;
    private const int H = 152;

    /// <summary>
    /// The label's material: the coin sheet, inked gold.
    /// </summary>
    public static Material Label(ZNetScene scene) {
        // Cached until Forget; a null base material is never cached, so the next call tries again
        // once the scene has the table.
        if (_label != null) {
            return _label;
        }

        Material baseMat = BaseMaterial(scene);
        if (baseMat == null) {
            return null;
        }

        _label = Flat(new Material(baseMat) { name = "wanted_label" });
        _label.mainTexture = Draw(Kind.Kill, coin: true);
        return _label;
    }

    /// <summary>
    /// Each kind's ink: bounties red, gathering green, trophies gold, the rest blue.
    /// </summary>
    public static Color Ink(Kind kind) {
        switch (kind) {
            case Kind.Kill: return new Color(0.58f, 0.06f, 0.04f);
            case Kind.Gather: return new Color(0.16f, 0.36f, 0.1f);
            case Kind.Trophy: return new Color(0.7f, 0.42f, 0.04f);
            default: return new Color(0.1f, 0.24f, 0.5f);
        }
    }

    public static Material For(Kind kind, ZNetScene scene) {
        // A cached material Unity has since destroyed compares equal to null, so it is made again
        // rather than handed out.
        if (Materials.TryGetValue(kind, out Material ready) && ready != null) {
            return ready;
        }

        Material baseMat = BaseMaterial(scene);
        if (baseMat == null) {
            return null;
        }

        // Each kind's material is kept in Materials; Forget clears them all at once.
        Material m = Flat(new Material(baseMat) { name = "wanted_paper_" + kind });
        m.mainTexture = Draw(kind);
        Materials[kind] = m;
        return m;
    }

    /// <summary>
    /// Any texture made into the paper's material - for anything this mod draws itself.
    /// </summary>
    public static Material MaterialWith(ZNetScene scene, string name, Texture2D texture) {
        Material baseMat = BaseMaterial(scene);
        if (baseMat == null) {
            return null;
        }

        Material m = Flat(new Material(baseMat) { name = name });
        m.mainTexture = texture;
        return m;
    }

    /// <summary>
    /// Drops the cached materials (and the sketches'), so they're made again when next asked for.
    /// </summary>
    public static void Forget() {
        Materials.Clear();
        _label = null;
        Sketch.Forget();
    }

    /// <summary>
    /// The cartography table's top material, which every sheet is made from.
    /// </summary>
    private static Material BaseMaterial(ZNetScene scene) {
        // Any missing link (no scene, no table prefab, no "new/high" child, no renderer) gives
        // null, and every caller then returns null.
        GameObject table = scene != null ? scene.GetPrefab("piece_cartographytable") : null;
        Transform top = table != null ? table.transform.Find("new/high") : null;
        MeshRenderer renderer = top != null ? top.GetComponent<MeshRenderer>() : null;
        return renderer != null ? renderer.sharedMaterial : null;
    }

    /// <summary>
    /// Clears what the base material carries that a flat sheet doesn't want: its bump,
    /// metallic and emission maps, its metalness, and the vertex noise and ripple.
    /// </summary>
    private static Material Flat(Material m) {
        // The base material may tile or shift its texture; one sheet has to cover the page exactly
        // once.
        m.mainTextureScale = Vector2.one;
        m.mainTextureOffset = Vector2.zero;
        foreach (string prop in new[] { "_BumpMap", "_MetallicTex", "_EmissionMap" }) {
            if (m.HasProperty(prop)) {
                m.SetTexture(prop, null);
            }
        }

        // Clearing the bump texture alone leaves the shader keyword on, so the keyword is turned
        // off too.
        m.DisableKeyword("_NORMALMAP");
        if (m.HasProperty("_Metallic")) {
            m.SetFloat("_Metallic", 0f);
        }

        if (m.HasProperty("_ValueNoiseVertex")) {
            m.SetFloat("_ValueNoiseVertex", 0f);
        }

        if (m.HasProperty("_RippleDistance")) {
            m.SetFloat("_RippleDistance", 0f);
        }

        m.DisableKeyword("_VALUENOISEVERTEX_ON");
        return m;
    }

    private static readonly Dictionary<Kind, Material> Materials = new();
    private static Material _label;

    /// <summary>
    /// The hammer's icon for a notice: the page itself (the paper's own texture), turned a
    /// little - bounties and trophies to the left, the rest to the right - with a seal on
    /// it when the notice is done.
    /// </summary>
    public static Sprite IconFor(Kind kind, ZNetScene scene, bool done = false) {
        // The icon is cut from the very texture the board shows, so a kind's icon and paper always
        // match.
        Texture2D paper = For(kind, scene)?.mainTexture as Texture2D;
        if (paper == null) {
            return null;
        }

        return IconFromSheet(paper, "wanted_icon_" + kind + (done ? "_done" : ""), kind == Kind.Kill || kind == Kind.Trophy, done);
    }

    /// <summary>
    /// A notice's page cut out of a sheet like the paper's (the same width to height),
    /// tilted, the rest of the icon transparent; sealed when done.
    /// </summary>
    public static Sprite IconFromSheet(Texture2D paper, string name, bool turnLeft, bool done) {
        const int size = 128;
        const float sheetHeight = 0.92f * size; // the sheet's height in the icon, in pixels
        // At size 128: sheetHeight is 117.76 pixels and sheetWidth 117.76 * 120 / 152, about 93
        // pixels, which leaves a margin for the tilt to turn into.
        const float sheetWidth = sheetHeight * W / H; // its width, at the sheet's proportions

        Texture2D icon = new(size, size, TextureFormat.RGBA32, false) { name = name };
        icon.wrapMode = TextureWrapMode.Clamp;
        Color[] px = new Color[size * size];
        // Six degrees either way: negative turns the page left for bounties and trophies.
        float tilt = (turnLeft ? -6f : 6f) * Mathf.Deg2Rad;
        float cos = Mathf.Cos(tilt), sin = Mathf.Sin(tilt);
        for (int y = 0; y < size; y++) {
            for (int x = 0; x < size; x++) {
                // Pixel centres measured from the icon's middle, so the tilt turns about the
                // centre.
                float wx = x + 0.5f - size / 2f;
                float wy = y + 0.5f - size / 2f;
                // back along the tilt, to where in the paper this pixel is
                float u = (wx * cos + wy * sin) / sheetWidth + 0.5f;
                float v = (-wx * sin + wy * cos) / sheetHeight + 0.5f;
                // the ragged edges are the paper texture's own alpha; outside the page is transparent
                px[y * size + x] = u < 0f || u > 1f || v < 0f || v > 1f
                    ? new Color(0f, 0f, 0f, 0f)
                    : paper.GetPixelBilinear(u, v);
            }
        }

        if (done) {
            // The seal sits low on the right: centre (92.16, 30.72), radius about 21.8 pixels.
            Seal(px, size, 0.72f * size, 0.24f * size, 0.17f * size);
        }

        icon.SetPixels(px);
        icon.Apply(updateMipmaps: false);
        return Sprite.Create(icon, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), pixelsPerUnit: 100f);
    }

    /// <summary>
    /// A red wax seal pressed onto the icon: a disc with a noise-wobbled edge, darker toward
    /// its rim and with a ring pressed into it.
    /// </summary>
    private static void Seal(Color[] px, int size, float cx, float cy, float radius) {
        Color wax = new(0.62f, 0.08f, 0.06f);
        for (int y = 0; y < size; y++) {
            for (int x = 0; x < size; x++) {
                float dx = x + 0.5f - cx;
                float dy = y + 0.5f - cy;
                float angle = Mathf.Atan2(dy, dx);
                // The edge moves between 0.94 and 1.06 of the radius with the noise; going round
                // the circle keeps the wobble continuous where the angle wraps.
                float edge = radius * (1f + 0.12f * Mathf.PerlinNoise(Mathf.Cos(angle) * 2f + 5f, Mathf.Sin(angle) * 2f + 5f) - 0.06f);
                float dist = Mathf.Sqrt(dx * dx + dy * dy);
                if (dist > edge + 1f) {
                    continue;
                }

                // One pixel of soft edge: cover falls from 1 to 0 between edge and edge + 1, the
                // same band the skip above leaves in.
                float cover = Mathf.Clamp01(edge + 1f - dist);
                float shade = 0.75f + 0.25f * Mathf.Clamp01(1f - dist / edge);
                // A ring about 2.4 pixels wide at 60% of the radius, darkened to read as pressed
                // in.
                if (Mathf.Abs(dist - edge * 0.6f) < 1.2f) {
                    shade *= 0.75f;
                }

                Color c = wax * shade;
                c.a = 1f;
                int i = y * size + x;
                px[i] = Color.Lerp(px[i], c, cover);
            }
        }
    }

    /// <summary>
    /// A sheet's seed decides its noise, so each kind always gets the same sheet: 13.7 plus 41.3
    /// per kind, and 91.1 for the coin label, which is drawn on the Kill sheet's shape but with
    /// gold ink and the coin mark.
    /// </summary>
    private static Texture2D Draw(Kind kind, bool coin = false) {
        float seed = coin ? 91.1f : 13.7f + (int)kind * 41.3f;
        Color ink = coin ? new Color(0.74f, 0.52f, 0.1f) : Ink(kind);
        return Compose(coin ? "wanted_label" : "wanted_paper_" + kind, W, H, seed, ink,
            (x, y, u, v) => coin ? Coin(u, v, seed) : Mark(u, v, seed));
    }

    /// <summary>
    /// The sheet: noise carving the edges, mottled and smudged paper darkening toward the
    /// border, and whatever the painter marks drawn over it in the ink.
    /// </summary>
    public static Texture2D Compose(string name, int w, int h, float seed, Color ink,
        System.Func<int, int, float, float, float> paint) {
        Texture2D t = new(w, h, TextureFormat.RGBA32, true) { name = name, wrapMode = TextureWrapMode.Clamp };
        Color[] px = new Color[w * h];
        // relative to the 120-pixel sheet, so a bigger texture frays and darkens its edges
        // in the same proportion
        float scale = (float)w / W;
        for (int y = 0; y < h; y++) {
            for (int x = 0; x < w; x++) {
                float u = (x + 0.5f) / w; // 0 to 1 left to right
                float v = (y + 0.5f) / h;
                // Pixel distance to the nearest side, so the margin has the same width on every
                // side whatever the texture's proportions.
                float fromEdge = Mathf.Min(Mathf.Min(u, 1f - u) * w, Mathf.Min(v, 1f - v) * h);
                // the ragged edge: a noise-carved margin left transparent
                float keep = (3.5f + 3f * Fbm(u * 9f + seed, v * 9f - seed, 3)) * scale;
                if (fromEdge < keep) {
                    px[y * w + x] = new Color(0, 0, 0, 0);
                    continue;
                }

                // big mottling, a smudge, a darker border where the sheet was handled
                float mottle = Fbm(u * 4f + seed, v * 4f + seed * 0.5f, 4);
                float grain = Mathf.PerlinNoise(u * 60f + seed, v * 60f);
                Color c = Color.Lerp(new Color(0.66f, 0.55f, 0.38f), new Color(0.86f, 0.77f, 0.58f), mottle);
                c *= 0.92f + 0.12f * grain;
                float smudge = Mathf.Clamp01((Fbm(u * 2.5f - seed, v * 2.5f + 3.1f, 3) - 0.62f) * 4f);
                c = Color.Lerp(c, new Color(0.48f, 0.36f, 0.22f), smudge * 0.55f);
                // 1 at the inner margin, falling to 0 fourteen scaled pixels in; squared so the
                // darkening fades quickly.
                float hand = Mathf.Clamp01(1f - (fromEdge - keep) / (14f * scale));
                c = Color.Lerp(c, new Color(0.38f, 0.26f, 0.14f), hand * hand * 0.8f);
                // The painter gets pixel and 0 to 1 coordinates; any value above 0 inks the pixel,
                // clamped to 1.
                float marked = paint(x, y, u, v);
                if (marked > 0f) {
                    float flow = 0.75f + 0.25f * Mathf.PerlinNoise(u * 30f - seed, v * 30f + seed);
                    c = Color.Lerp(c, ink * (0.85f + 0.3f * grain), Mathf.Clamp01(marked) * flow);
                }

                c.a = 1f;
                px[y * w + x] = c;
            }
        }

        t.SetPixels(px);
        t.Apply(updateMipmaps: true);
        return t;
    }

    /// <summary>
    /// The coin's mark: a ring with a small disc at its middle, the edges wobbled by noise.
    /// </summary>
    private static float Coin(float u, float v, float seed) {
        // v is stretched by 152/120 so the ring is round on the 120 by 152 sheet, not oval.
        float rx = u - 0.5f, ry = (v - 0.52f) * (float)H / W;
        float radius = Mathf.Sqrt(rx * rx + ry * ry);
        float wobble = (Mathf.PerlinNoise(u * 25f + seed, v * 25f) - 0.5f) * 0.03f;
        // A ring of half-width 0.06 at radius 0.27; dividing by 0.012 gives about a pixel of soft
        // edge instead of a hard step.
        float rim = Mathf.Clamp01((0.06f + wobble - Mathf.Abs(radius - 0.27f)) / 0.012f);
        float disc = Mathf.Clamp01((0.08f + wobble - radius) / 0.012f);
        return Mathf.Max(rim, disc);
    }

    /// <summary>
    /// The plain mark: an exclamation mark - a stroke widening toward the top, and a dot
    /// below it.
    /// </summary>
    private static float Mark(float u, float v, float seed) {
        float jitter = (Mathf.PerlinNoise(v * 8f + seed, seed) - 0.5f) * 0.05f;
        float fromMiddle = Mathf.Abs(u - 0.5f - jitter);
        // ragged edges for both parts
        float breaks = (Mathf.PerlinNoise(u * 25f + seed, v * 25f) - 0.5f) * 0.03f;
        // the stroke: wider toward the top, faded at both ends
        if (v > 0.4f && v < 0.84f) {
            // From v 0.4 to 0.84 the half-width grows from 0.025 to 0.1; fray fades 0.03 at each
            // end.
            float t = Mathf.InverseLerp(0.4f, 0.84f, v);
            float half = Mathf.Lerp(0.025f, 0.1f, t) + breaks;
            float fray = Mathf.Min(v - 0.4f, 0.84f - v) / 0.03f;
            return Mathf.Clamp01((half - fromMiddle) / 0.012f) * Mathf.Clamp01(fray);
        }

        // the dot below, round on the page (y scaled to the sheet's proportions)
        float ry = (v - 0.27f) * (float)H / W;
        float radius = Mathf.Sqrt(fromMiddle * fromMiddle + ry * ry);
        return Mathf.Clamp01((0.075f + breaks - radius) / 0.012f);
    }

    private static float Fbm(float x, float y, int octaves) {
        float sum = 0, amplitude = 0.5f, total = 0;
        for (int i = 0; i < octaves; i++) {
            sum += Mathf.PerlinNoise(x, y) * amplitude;
            total += amplitude;
            x *= 2.03f;
            y *= 2.03f;
            amplitude *= 0.5f;
        }

        // Dividing by the summed amplitudes keeps the result between 0 and 1 whatever the octave
        // count.
        return sum / total;
    }
}
