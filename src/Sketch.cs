/*
 * Turns the icon of whatever a contract names into a 240×304 grid of ink strengths between 0 and
 * 1, and hands that grid to Paper, which makes either a notice material (For) or a small sprite
 * (IconFor). PictureOf picks the source sprite and Pixels makes its pixels readable. Draw then
 * lays out DrawPicture, an optional word from Letters or Runes, and, on notices, a Tally; every
 * pen mark ends in Stroke. Every write into the mask keeps the larger value, so the order of
 * drawing never changes the result. Three static caches are shared by all calls and are emptied
 * together by Forget.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Wanted
{
    /// <summary>
    /// Sketches actual in-game art. For each contract, take the icon of the thing named
    /// and redraw it as pen work: outlines, inner contours and hatching with a wobble
    /// in the ink. The work word the notice is written in goes below it, and a tally
    /// of the count above.
    /// </summary>
    internal static class Sketch
    {
        /// <summary>
        /// Mask size in cells. Every layout fraction in Draw and every fixed coordinate in Tally is
        /// measured against these two numbers.
        /// </summary>
        private const int SW = 240;
        private const int SH = 304;

        /// <summary>
        /// Finished notice materials by contract key. A failed or empty sketch is stored as null
        /// too, so it is not retried until Forget.
        /// </summary>
        static readonly Dictionary<string, Material> Made = new Dictionary<string, Material>();
        /// <summary>
        /// CPU-readable copies of source textures, filled by Pixels, so several sprites packed on
        /// one atlas share a single copy.
        /// </summary>
        static readonly Dictionary<Texture, Texture2D> Readable = new Dictionary<Texture, Texture2D>();
        /// <summary>
        /// Finished icon sprites, keyed like Made but by the done flag instead of the count.
        /// </summary>
        static readonly Dictionary<string, Sprite> Icons = new Dictionary<string, Sprite>();

        public static Material For(Contract c, ZNetScene scene, Heading heading)
        {
            var word = WordFor(c.Kind, heading);
            // The count is part of the key because it changes the tally drawn on the notice. Kind,
            // target and heading decide the picture and the word.
            var key = (int)c.Kind + "|" + c.Target + "|" + c.Count + "|" + heading;
            if (Made.TryGetValue(key, out var existing)) return existing;

            Material made = null;
            try
            {
                var icon = PictureOf(c, scene);
                // The seed depends only on the kind, so the same kind always gets the same wobble,
                // hatching noise and tally jitter.
                var mask = icon != null ? Draw(icon, c.Count, word, heading == Heading.Runes, 31.7f + (int)c.Kind * 17.3f) : null;
                if (mask != null)
                {
                    // The mask is handed over through the delegate below, which reads it row-major
                    // at y * SW + x and ignores u and v.
                    var tex = Paper.Compose("wanted_sketch_" + c.Target, SW, SH, 13.7f + (int)c.Kind * 41.3f, Paper.Ink(c.Kind),
                        delegate(int x, int y, float u, float v) { return mask[y * SW + x]; });
                    made = Paper.MaterialWith(scene, "wanted_sketch_" + c.Target, tex);
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Sketching " + c.Target + ": " + e.Message); }

            // Stored even when made is null: a missing prefab, a missing icon or a caught
            // exception then costs one lookup on later calls.
            Made[key] = made;
            return made;
        }

        /// <summary>
        /// Drops every cache so the next For, IconFor or PictureInfo call rebuilds from the current
        /// scene. The readable copies are destroyed because Pixels created them.
        /// </summary>
        public static void Forget()
        {
            Made.Clear();
            Icons.Clear();
            foreach (var t in Readable.Values)
                if (t != null) UnityEngine.Object.Destroy(t);
            Readable.Clear();
        }

        /// <summary>A description of the art a sketch would be taken from, or "none".</summary>
        public static string PictureInfo(Contract c, ZNetScene scene)
        {
            // Follows the same path as the sketch itself, so "none" here means For and IconFor
            // also return null for this contract.
            var icon = PictureOf(c, scene);
            if (icon == null) return "none";
            var rect = icon.textureRect;
            return string.Format("{0}: rect {1}x{2} at {3},{4} on {5} {6}x{7}, sprite bounds {8}",
                icon.name, rect.width, rect.height, rect.x, rect.y,
                icon.texture.name, icon.texture.width, icon.texture.height, icon.bounds.size);
        }

        /// <summary>The art a sketch would be taken from. For a kill, the trophy the
        /// creature drops; otherwise the icon of the item itself.</summary>
        static Sprite PictureOf(Contract c, ZNetScene scene)
        {
            // A null scene or an unknown target name both end in no picture.
            var prefab = scene != null ? scene.GetPrefab(c.Target) : null;
            if (prefab == null) return null;
            if (c.Kind == Kind.Kill)
            {
                var drops = prefab.GetComponent<CharacterDrop>();
                // For a kill, the first drop whose item is of the Trophy type wins. A creature
                // with no CharacterDrop, or with no trophy among its drops, gives no picture.
                foreach (var drop in drops != null ? drops.m_drops : new List<CharacterDrop.Drop>())
                {
                    var d = drop != null && drop.m_prefab != null ? drop.m_prefab.GetComponent<ItemDrop>() : null;
                    if (d != null && d.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy)
                        return IconOf(d);
                }
                return null;
            }
            // For any other kind, the target must itself carry an ItemDrop.
            return IconOf(prefab.GetComponent<ItemDrop>());
        }

        static Sprite IconOf(ItemDrop item)
        {
            var icons = item != null ? item.m_itemData.m_shared.m_icons : null;
            // Only the first icon is used; an item with no icons gives null.
            return icons != null && icons.Length > 0 ? icons[0] : null;
        }

        /// <summary>The sketched art of the thing named as an icon, in the colour its
        /// kind calls for, without the tally.</summary>
        public static Sprite IconFor(Contract c, ZNetScene scene, Heading heading, bool done)
        {
            var word = WordFor(c.Kind, heading);
            // No count in the key, because an icon has no tally. The done flag is part of it
            // because it is passed to IconFromSheet and changes the sprite made.
            var key = (int)c.Kind + "|" + c.Target + "|" + heading + "|" + done;
            if (Icons.TryGetValue(key, out var existing)) return existing;

            Sprite made = null;
            try
            {
                var icon = PictureOf(c, scene);
                // Count 0 and forIcon true make Draw skip the tally and use the larger icon
                // layout.
                var mask = icon != null ? Draw(icon, 0, word, heading == Heading.Runes, 31.7f + (int)c.Kind * 17.3f, true) : null;
                if (mask != null)
                {
                    // The ink is darkened toward black: 35% for a trophy contract and 15% for
                    // every other kind.
                    var ink = Color.Lerp(Paper.Ink(c.Kind), Color.black, c.Kind == Kind.Trophy ? 0.35f : 0.15f);
                    var tex = Paper.Compose("wanted_sketch_icon_" + c.Target, SW, SH, 13.7f + (int)c.Kind * 41.3f, ink,
                        delegate(int x, int y, float u, float v) { return mask[y * SW + x]; });
                    made = Paper.IconFromSheet(tex, "wanted_sketch_icon_" + c.Target,
                        c.Kind == Kind.Kill || c.Kind == Kind.Trophy, done);
                    // The composed sheet is destroyed once IconFromSheet has been called, so no
                    // texture is kept for the icon path beyond the sprite returned.
                    UnityEngine.Object.Destroy(tex);
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Sketching the icon of " + c.Target + ": " + e.Message); }

            // As in For, a null result is cached as well.
            Icons[key] = made;
            return made;
        }

        /// <summary>The work word the notice is sketched with. The plain heading only
        /// writes WANTED on a kill; the runes heading has one word per kind. Any other
        /// heading draws the plain sketch.</summary>
        static string WordFor(Kind kind, Heading heading)
        {
            // Any heading other than Wanted or Runes, like a non-kill under Wanted, gives null,
            // and Draw then leaves out the word and enlarges the picture.
            if (heading == Heading.Wanted) return kind == Kind.Kill ? "WANTED" : null;
            if (heading == Heading.Runes)
            {
                switch (kind)
                {
                    case Kind.Kill: return "WANTED";
                    case Kind.Gather: return "NEEDED";
                    case Kind.Trophy: return "PROOF";
                    default: return "SUPPLY";
                }
            }
            return null;
        }

        /// <param name="word">The work word to sketch below the picture, or null for none.</param>
        /// <param name="runes">Whether the word is written in runes rather than letters.</param>
        static float[] Draw(Sprite icon, int count, string word, bool runes, float seed, bool forIcon = false)
        {
            // The word's presence, not its length, decides the layout fractions below.
            var withWord = word != null;
            // Null pixels come from a sprite with no texture or an empty texture rectangle; the
            // caller then stores null.
            var pixels = Pixels(icon, out var iw, out var ih);
            if (pixels == null) return null;

            var mask = new float[SW * SH];

            // What is sketched is bigger where no word takes room, and bigger again
            // on an icon, which has no tally.
            var fill = forIcon ? (withWord ? 0.74f : 0.86f) : (withWord ? 0.60f : 0.66f);
            var height = forIcon ? (withWord ? 0.40f : 0.48f) : (withWord ? 0.48f : 0.56f);
            var box = Mathf.RoundToInt(SW * fill);
            const int cx = SW / 2;
            var cy = Mathf.RoundToInt(SH * height);
            // The picture goes in first, but since every layer is merged by maximum, the word and
            // tally are not hidden by it.
            DrawPicture(mask, pixels, iw, ih, cx - box / 2, cy - box / 2, box, seed);

            if (withWord)
            {
                // Worked case: a notice puts the word's centre line at round(304 × 0.8) = 243, an
                // icon at round(304 × 0.84) = 255.
                var wcy = Mathf.RoundToInt(SH * (forIcon ? 0.84f : 0.8f));
                if (runes) Runes(mask, word, cx, wcy, forIcon ? 38f : 32f, seed);
                else Letters(mask, word, cx, wcy, forIcon ? 34f : 28f, seed);
            }
            // A count of 0 or less still draws one mark on a notice.
            if (!forIcon) Tally(mask, Math.Max(1, count), seed);
            return mask;
        }

        // ---------------------------------------------------------------------

        /// <summary>The object, repassed. Its outline, the contours inside it where
        /// colour or brightness changes, the spots darker than their surroundings and
        /// hatching over its dark parts.</summary>
        static void DrawPicture(float[] mask, Color[] pic, int iw, int ih, int x0, int y0, int box, float seed)
        {
            // Whether enough of the picture is opaque in a strip along one of its
            // edges that the figure runs off there.
            bool Touches(int b, int c, int x1, int y1)
            {
                // Opaque means alpha above 0.5. The strip counts as touching when more than 8% of
                // its pixels are opaque, so a few stray pixels on an edge do not trigger the
                // ragged fade.
                int n = 0, t = 0;
                for (int r = c; r < y1; r++)
                    for (int q = b; q < x1; q++)
                    {
                        t++;
                        if (pic[r * iw + q].a > 0.5f) n++;
                    }
                return t > 0 && n > t * 0.08f;
            }

            // Reads a box × box layer, repeating the nearest border cell for positions outside it,
            // so the filters below need no bounds checks.
            float At(float[] a, int x, int y) { return a[Mathf.Clamp(y, 0, box - 1) * box + Mathf.Clamp(x, 0, box - 1)]; }
            // A 3×3 Sobel gradient magnitude. It is large where the layer changes sharply and zero
            // over flat areas.
            float Sobel(float[] a, int x, int y)
            {
                var gx = At(a, x + 1, y - 1) + 2 * At(a, x + 1, y) + At(a, x + 1, y + 1)
                       - At(a, x - 1, y - 1) - 2 * At(a, x - 1, y) - At(a, x - 1, y + 1);
                var gy = At(a, x - 1, y + 1) + 2 * At(a, x, y + 1) + At(a, x + 1, y + 1)
                       - At(a, x - 1, y - 1) - 2 * At(a, x, y - 1) - At(a, x + 1, y - 1);
                return Mathf.Sqrt(gx * gx + gy * gy);
            }

            // alpha, luma, and red/green/blue already multiplied by alpha.
            var alpha = new float[box * box];
            // Built from premultiplied colour, so a fully transparent pixel has luma 0 whatever
            // colour it stores, and hidden colours make no contours.
            var luma = new float[box * box];
            var premR = new float[box * box];
            var premG = new float[box * box];
            var premB = new float[box * box];

            // The longer side of the source fills the box and the shorter one is centred. Worked
            // case: a 64×32 icon in a 144 box gives scale 2.25, dw 144, dh 72 and oy 36.
            var scale = (float)box / Mathf.Max(iw, ih);
            var dw = iw * scale;
            var dh = ih * scale;
            var ox = (box - dw) / 2f;
            var oy = (box - dh) / 2f;

            // Edge strips are 1/40 of the source size, at least one pixel: 1 pixel wide for a
            // 64-pixel icon, 3 for a 128-pixel one.
            var mw = Mathf.Max(1, iw / 40);
            var mh = Mathf.Max(1, ih / 40);
            var touchL = Touches(0, 0, mw, ih);
            var touchR = Touches(iw - mw, 0, iw, ih);
            var touchT = Touches(0, 0, iw, mh);
            var touchB = Touches(0, ih - mh, iw, ih);

            for (int y = 0; y < box; y++)
                for (int x = 0; x < box; x++)
                {
                    // Back to a position in the source from a grid cell.
                    float u = (x + 0.5f - ox) / dw, v = (y + 0.5f - oy) / dh;
                    // Cells outside the centred image are fully transparent; inside, the source is
                    // sampled bilinearly.
                    var p = u < 0 || u > 1 || v < 0 || v > 1 ? new Color(0f, 0f, 0f, 0f) : Sample(pic, iw, ih, u, v);
                    int i = y * box + x;
                    alpha[i] = p.a;
                    premR[i] = p.r * p.a; premG[i] = p.g * p.a; premB[i] = p.b * p.a;
                    luma[i] = 0.30f * premR[i] + 0.59f * premG[i] + 0.11f * premB[i];
                }

            // The local average of the luma, to find where it is darker than what
            // surrounds it.
            int step = Mathf.Max(1, box / 40);
            var cavity = new float[box * box];
            for (int y = 0; y < box; y++)
                for (int x = 0; x < box; x++)
                {
                    float s = 0; int n = 0;
                    for (int dy = -step; dy <= step; dy++)
                        for (int dx = -step; dx <= step; dx++) { s += At(luma, x + dx, y + dy); n++; }
                    cavity[y * box + x] = s / n;
                }

            for (int y = 0; y < box; y++)
                for (int x = 0; x < box; x++)
                {
                    int X = x0 + x, Y = y0 + y;
                    // Cells that fall outside the mask are skipped, so a box larger than the mask
                    // cannot write out of range.
                    if (X < 0 || Y < 0 || X >= SW || Y >= SH) continue;
                    int i = y * box + x;
                    var vis = alpha[i];

                    // The outline comes from the alpha gradient alone, so it traces the silhouette
                    // even on a uniformly coloured figure.
                    float outline = Mathf.Clamp01(Sobel(alpha, x, y) * 1.1f);

                    // Contours inside the object, where brightness or colour changes.
                    float inner = vis > 0.4f
                        ? Mathf.Clamp01(Mathf.Max(Sobel(luma, x, y) * 1.6f,
                            Mathf.Max(Sobel(premR, x, y), Mathf.Max(Sobel(premG, x, y), Sobel(premB, x, y))) * 1.1f) - 0.12f)
                        : 0f;

                    // Where it is darker than what surrounds it.
                    float thin = vis > 0.4f ? Mathf.Clamp01((cavity[i] - luma[i]) * 6f) : 0f;

                    // Hatching over the dark parts, denser and crossed the darker it is.
                    float stroke = vis > 0.5f ? Mathf.Clamp01(1f - luma[i] / Mathf.Max(vis, 0.01f)) : 0f;
                    float hatch = 0f;
                    // Later rules override earlier ones. Past 0.4, one diagonal in nine is inked
                    // at 0.45. Past 0.62, two in six at 0.70. Past 0.80, lines along x − y at 0.85
                    // cross the first set.
                    if (stroke > 0.4f && Mod(x + y, 9) < 1) hatch = 0.45f;
                    if (stroke > 0.62f && Mod(x + y, 6) < 2) hatch = 0.70f;
                    if (stroke > 0.80f && Mod(x - y, 6) < 2) hatch = 0.85f;

                    // A faint fill, so the figure never arrives as nothing at all.
                    float faint = vis * 0.06f;

                    // The strongest of the five effects wins rather than their sum, so overlapping
                    // effects never exceed the strongest one.
                    float ink = Mathf.Max(Mathf.Max(outline, inner), Mathf.Max(thin, Mathf.Max(hatch, faint)));
                    // Noise is taken in mask coordinates, so the ink varies from 0.75× to 1.25×
                    // smoothly across the picture instead of per cell.
                    ink *= 0.75f + 0.5f * Mathf.PerlinNoise(X * 0.15f + seed, Y * 0.15f - seed);

                    // Where the figure runs off an edge of its picture, it fades out
                    // raggedly instead of being cut off straight.
                    float eu = (x + 0.5f - ox) / dw, ev = (y + 0.5f - oy) / dh;
                    // Edge is the smallest unit distance to any side the figure touches, 1 when it
                    // touches none.
                    float edge = 1f;
                    if (touchL) edge = Mathf.Min(edge, eu);
                    if (touchR) edge = Mathf.Min(edge, 1f - eu);
                    if (touchT) edge = Mathf.Min(edge, ev);
                    if (touchB) edge = Mathf.Min(edge, 1f - ev);
                    if (edge < 0.2f)
                    {
                        float cut = 0.01f + 0.06f * Mathf.PerlinNoise(x * 0.09f + seed * 3f, y * 0.09f - seed);
                        // The fade runs from nothing at the noisy cut to full ink 0.05 further in.
                        // Worked case: with cut 0.04, edge 0.03 gives 0, edge 0.065 gives 0.5,
                        // edge 0.10 is full.
                        ink *= Mathf.Clamp01((edge - cut) / 0.05f);
                    }

                    // Merging by maximum keeps ink already placed in the mask.
                    mask[Y * SW + X] = Mathf.Max(mask[Y * SW + X], Mathf.Clamp01(ink));
                }
        }

        // ---------------------------------------------------------------------

        static void Tally(float[] mask, int count, float seed)
        {
            // The area the tally is fitted into.
            const float XL = 28.8f, XR = 211.2f, YT = 21.28f, YB = 76f;
            const float w = XR - XL, h = YB - YT;

            // The width of a group of five and the gap between groups, before
            // they are scaled down to fit.
            const float ph = 24f, gap = 14f;

            // The number of rows that lets the groups be drawn largest.
            var groups = (count + 4) / 5;
            var per = 1;
            var scale = 0f;
            for (int c = 1; c <= 4; c++)
            {
                int r = (groups + c - 1) / c;
                var nw = r * ph + (r - 1) * gap + 10f;
                var nh = c * 30f + (c - 1) * 10f;
                var s = Mathf.Min(1f, Mathf.Min(w / nw, h / nh));
                if (s > scale + 0.001f) { scale = s; per = c; }
            }
            var n = (groups + per - 1) / per;
            // One tick's length is 30 × scale, and four ticks spaced by 8 × scale span 24 × scale,
            // which is the group width tw.
            var tile = 30f * scale;   // between tick marks
            var gaph = 8f * scale;   // along one tick
            var tw = ph * scale;
            var group = gap * scale;
            var gv = 10f * scale;
            var pen = 2.6f * Mathf.Max(0.6f, scale);
            // Here the names are swapped against Stroke's parameters: cy and every y variable run
            // across the mask's width, and x0 and mid run down its height. Each tick is therefore
            // an upright line.
            var cy = SW / 2f;
            var mid = (YT + YB) / 2f;

            // Seeded from the seed and the count, so the same notice redraws with the same jitter
            // of up to ±1.5 × scale.
            var rnd = new System.Random((int)(seed * 100) + count);
            float Jit() { return ((float)rnd.NextDouble() * 2f - 1f) * 1.5f * scale; }

            for (int i = 0; i < count; i++)
            {
                int g = i / 5, k = i % 5;
                int c = g / n, r = g % n;
                // The last row may hold fewer groups; the span is computed per row so each row is
                // centred on its own.
                int inThis = Math.Min(n, groups - c * n);
                var span = inThis * tw + (inThis - 1) * group;
                var y0 = cy - span / 2f + r * (tw + group);
                // Rows are spaced by tile + gv and centred as a block about the middle of the
                // band.
                var x0 = mid - tile / 2f + ((per - 1) / 2f - c) * (tile + gv);

                if (k < 4)
                {
                    var yy = y0 + k * gaph;
                    Stroke(mask, yy + Jit(), x0 + Jit(), yy + Jit(), x0 + tile + Jit(), pen, seed + i);
                }
                else
                {
                    // Four first, and the fifth across them reaching a little past each way.
                    Stroke(mask, y0 - 5f * scale + Jit(), x0 + 6f * scale + Jit(), y0 + tw + 5f * scale + Jit(), x0 + tile - 6f * scale + Jit(), pen, seed + i);
                }
            }
        }

        // ---------------------------------------------------------------------

        static void Letters(float[] mask, string word, int cx, int cy, float tall, float seed)
        {
            // Worked case at height 28: a normal letter is 20.16 wide with a 6.72 gap. 'x' takes
            // 70% of that width, 'I' and '1' take half.
            var width = tall * 0.72f;
            var gap = tall * 0.24f;
            float length = 0f;
            // The total length subtracts one trailing gap, so the word is centred exactly on cx.
            foreach (var ch in word) length += (ch == 'x' ? width * 0.7f : ch == 'I' || ch == '1' ? width * 0.5f : width) + gap;
            length -= gap;
            var left = cx - length / 2f;
            var y0 = cy - tall / 2f;

            for (int i = 0; i < word.Length; i++)
            {
                var gw = word[i] == 'x' ? width * 0.7f : word[i] == 'I' || word[i] == '1' ? width * 0.5f : width;
                var x0 = left;
                // Maps a point of the unit cell to the mask. The x shift of (v − 0.5) × 12% of the
                // height slants the letter. A character without a glyph still takes its width and
                // gap, leaving a blank.
                Vector2 P(float u, float v) { return new Vector2(x0 + u * gw + (v - 0.5f) * tall * 0.12f, y0 + v * tall); }
                if (Glyphs.TryGetValue(word[i], out var g))
                    foreach (var s in g)
                        for (int k = 0; k + 3 < s.Length; k += 2)
                        {
                            var a = P(s[k], s[k + 1]);
                            var b = P(s[k + 2], s[k + 3]);
                            Stroke(mask, a.x, a.y, b.x, b.y, 3.2f, seed + i * 7 + k);
                        }
                left += gw + gap;
            }
        }

        static void Runes(float[] mask, string word, int cx, int cy, float tall, float seed)
        {
            // Runes use one fixed cell width and no slant, so the length is a plain product. Each
            // letter of WANTED, NEEDED, PROOF and SUPPLY has an entry in RuneGlyphs.
            var cell = tall * 0.5f;
            var gap = tall * 0.28f;
            var length = word.Length * cell + (word.Length - 1) * gap;
            var left = cx - length / 2f;
            var y0 = cy - tall / 2f;
            for (int i = 0; i < word.Length; i++)
            {
                var x0 = left + i * (cell + gap);
                Vector2 P(float u, float v) { return new Vector2(x0 + u * cell, y0 + v * tall); }
                if (RuneGlyphs.TryGetValue(word[i], out var g))
                    foreach (var s in g)
                        for (int k = 0; k + 3 < s.Length; k += 2)
                        {
                            var a = P(s[k], s[k + 1]);
                            var b = P(s[k + 2], s[k + 3]);
                            // The seed step of 11 per rune, against 7 for letters, gives each rune
                            // its own pen wobble.
                            Stroke(mask, a.x, a.y, b.x, b.y, 3.2f, seed + i * 11 + k);
                        }
            }
        }

        static void Stroke(float[] mask, float x0, float y0, float x1, float y1, float width, float seed)
        {
            // Only a box around the segment, padded by the width plus 2 and clipped to the mask,
            // is scanned.
            int lo_x = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(x0, x1) - width - 2));
            int hi_x = Mathf.Min(SW - 1, Mathf.CeilToInt(Mathf.Max(x0, x1) + width + 2));
            int lo_y = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(y0, y1) - width - 2));
            int hi_y = Mathf.Min(SH - 1, Mathf.CeilToInt(Mathf.Max(y0, y1) + width + 2));
            var a = new Vector2(x1 - x0, y1 - y0);
            // This is the squared length, floored so a zero-length segment does not divide by zero
            // and draws a round dot.
            float len = Mathf.Max(a.sqrMagnitude, 0.001f);

            for (int y = lo_y; y <= hi_y; y++)
                for (int x = lo_x; x <= hi_x; x++)
                {
                    var p = new Vector2(x + 0.5f - x0, y + 0.5f - y0);
                    // The projection of the cell centre onto the segment, clamped so the ends are
                    // rounded.
                    float t = Mathf.Clamp01(Vector2.Dot(p, a) / len);
                    float dist = (p - a * t).magnitude;
                    // The width of the pen wavers along the line.
                    float radius = width * (0.75f + 0.5f * Mathf.PerlinNoise(t * 4f + seed, seed * 0.37f));
                    // Ink is full inside the radius and falls to zero over 1.3 cells outside it,
                    // which softens the edge.
                    float ink = Mathf.Clamp01((radius - dist) / 1.3f);
                    if (ink <= 0f) continue;
                    mask[y * SW + x] = Mathf.Max(mask[y * SW + x], ink);
                }
        }

        /// <summary>
        /// Always returns a value in 0 to m − 1, including for negative a: Mod(−7, 6) is 5. This
        /// keeps the x − y hatching even across the diagonal.
        /// </summary>
        static int Mod(int a, int m) { return ((a % m) + m) % m; }

        static Color Sample(Color[] pic, int w, int h, float u, float v)
        {
            Color P(int x, int y) { return pic[Mathf.Clamp(y, 0, h - 1) * w + Mathf.Clamp(x, 0, w - 1)]; }
            // Pixel centres sit at half-integers. At u = 0, fx is −0.5 and both neighbours clamp
            // to column 0, so edges are not blended with the far side.
            float fx = u * w - 0.5f, fy = v * h - 0.5f;
            int x0 = Mathf.FloorToInt(fx), y0 = Mathf.FloorToInt(fy);
            float tx = fx - x0, ty = fy - y0;
            return Color.Lerp(Color.Lerp(P(x0, y0), P(x0 + 1, y0), tx), Color.Lerp(P(x0, y0 + 1), P(x0 + 1, y0 + 1), tx), ty);
        }

        /// <summary>The pixels of a sprite in its full rectangle. A sprite packed in an
        /// atlas may have its empty border trimmed away; that border is given back as
        /// transparent pixels.</summary>
        static Color[] Pixels(Sprite sprite, out int w, out int h)
        {
            var rect = sprite.textureRect;
            int iw = Mathf.RoundToInt(rect.width), ih = Mathf.RoundToInt(rect.height);
            // The out sizes are set before any early return, so callers always get them. They take
            // the larger of the packed rectangle and the full sprite rectangle.
            w = Mathf.Max(iw, Mathf.RoundToInt(sprite.rect.width));
            h = Mathf.Max(ih, Mathf.RoundToInt(sprite.rect.height));

            var texture = sprite.texture;
            if (texture == null || iw <= 0 || ih <= 0) return null;
            Texture2D readable;
            // A null entry, such as one whose texture was destroyed, is rebuilt as though missing.
            if (!Readable.TryGetValue(texture, out readable) || readable == null)
            {
                // The texture may be compressed or not readable, so it is copied
                // through a render texture into one that can be read.
                var target = RenderTexture.GetTemporary(texture.width, texture.height, 0, RenderTextureFormat.ARGB32);
                var previous = RenderTexture.active;
                try
                {
                    // The previous active render texture is restored and the temporary one
                    // released in the finally block, even if the blit or the read throws; the
                    // exception then reaches the caller's catch.
                    Graphics.Blit(texture, target);
                    RenderTexture.active = target;
                    readable = new Texture2D(texture.width, texture.height, TextureFormat.RGBA32, false);
                    readable.ReadPixels(new Rect(0, 0, texture.width, texture.height), 0, 0);
                    readable.Apply(false);
                    Readable[texture] = readable;
                }
                finally
                {
                    RenderTexture.active = previous;
                    RenderTexture.ReleaseTemporary(target);
                }
            }

            // Reads only the sprite's packed rectangle from the readable copy.
            var picked = readable.GetPixels(Mathf.RoundToInt(rect.x), Mathf.RoundToInt(rect.y), iw, ih);
            if (iw == w && ih == h) return picked;

            var full = new Color[w * h];
            // The offset is clamped so each copied row fits inside the full array even if the
            // recorded offset is off by rounding.
            int ox = Mathf.Clamp(Mathf.RoundToInt(sprite.textureRectOffset.x), 0, w - iw);
            int oy = Mathf.Clamp(Mathf.RoundToInt(sprite.textureRectOffset.y), 0, h - ih);
            for (int r = 0; r < ih; r++)
                Array.Copy(picked, r * iw, full, (r + oy) * w + ox, iw);
            return full;
        }

        // ---------------------------------------------------------------------

        static readonly Dictionary<char, float[][]> RuneGlyphs = new Dictionary<char, float[][]>
        {
            { 'W', new float[][] { new float[] {0.20f,0,0.20f,1}, new float[] {0.20f,1,0.85f,0.75f,0.20f,0.50f} } },
            { 'A', new float[][] { new float[] {0.20f,0,0.20f,1}, new float[] {0.20f,1,0.85f,0.72f}, new float[] {0.20f,0.72f,0.85f,0.44f} } },
            { 'N', new float[][] { new float[] {0.50f,0,0.50f,1}, new float[] {0.10f,0.68f,0.90f,0.38f} } },
            { 'T', new float[][] { new float[] {0.50f,0,0.50f,1}, new float[] {0.05f,0.68f,0.50f,1,0.95f,0.68f} } },
            { 'E', new float[][] { new float[] {0.05f,0,0.05f,1,0.50f,0.62f,0.95f,1,0.95f,0} } },
            { 'D', new float[][] { new float[] {0,0,0,1}, new float[] {1,0,1,1}, new float[] {0,1,1,0}, new float[] {0,0,1,1} } },
            { 'P', new float[][] { new float[] {0.10f,0,0.10f,1}, new float[] {0.10f,1,0.55f,0.72f,0.95f,1}, new float[] {0.10f,0,0.55f,0.28f,0.95f,0} } },
            { 'R', new float[][] { new float[] {0.15f,0,0.15f,1,0.80f,0.78f,0.15f,0.55f,0.85f,0} } },
            { 'O', new float[][] { new float[] {0.05f,0,0.95f,0.62f,0.50f,1,0.05f,0.62f,0.95f,0} } },
            { 'F', new float[][] { new float[] {0.15f,0,0.15f,1}, new float[] {0.15f,0.78f,0.9f,1}, new float[] {0.15f,0.52f,0.90f,0.76f} } },
            { 'S', new float[][] { new float[] {0.8f,1,0.2f,0.66f,0.8f,0.34f,0.2f,0} } },
            { 'U', new float[][] { new float[] {0.1f,0,0.1f,1,0.9f,0.68f,0.9f,0} } },
            { 'L', new float[][] { new float[] {0.25f,0,0.25f,1,0.85f,0.68f} } },
            { 'Y', new float[][] { new float[] {0.5f,0,0.5f,1} } }
        };

        // Strokes in a unit cell, as [x0,y0, x1,y1, ...] pairs.
        static readonly Dictionary<char, float[][]> Glyphs = new Dictionary<char, float[][]>
        {
            { 'A', new float[][] { new float[] {0,0,0.5f,1,1,0}, new float[] {0.24f,0.42f,0.76f,0.42f} } },
            { 'C', new float[][] { new float[] {1,0.85f,0.8f,1,0.2f,1,0,0.8f,0,0.2f,0.2f,0,0.8f,0,1,0.15f} } },
            { 'D', new float[][] { new float[] {0,0,0,1,0.55f,1,1,0.72f,1,0.28f,0.55f,0,0,0} } },
            { 'E', new float[][] { new float[] {1,1,0,1,0,0,1,0}, new float[] {0,0.5f,0.7f,0.5f} } },
            { 'F', new float[][] { new float[] {1,1,0,1,0,0}, new float[] {0,0.5f,0.7f,0.5f} } },
            { 'G', new float[][] { new float[] {1,0.85f,0.8f,1,0.2f,1,0,0.8f,0,0.2f,0.2f,0,0.8f,0,1,0.2f,1,0.45f,0.55f,0.45f} } },
            { 'H', new float[][] { new float[] {0,0,0,1}, new float[] {1,0,1,1}, new float[] {0,0.5f,1,0.5f} } },
            { 'I', new float[][] { new float[] {0.5f,0,0.5f,1} } },
            { 'L', new float[][] { new float[] {0,1,0,0,1,0} } },
            { 'N', new float[][] { new float[] {0,0,0,1,1,0,1,1} } },
            { 'O', new float[][] { new float[] {0.2f,0,0,0.2f,0,0.8f,0.2f,1,0.8f,1,1,0.8f,1,0.2f,0.8f,0,0.2f,0} } },
            { 'P', new float[][] { new float[] {0,0,0,1,0.8f,1,1,0.85f,1,0.6f,0.8f,0.45f,0,0.45f} } },
            { 'R', new float[][] { new float[] {0,0,0,1,0.8f,1,1,0.85f,1,0.6f,0.8f,0.45f,0,0.45f}, new float[] {0.45f,0.45f,1,0} } },
            { 'S', new float[][] { new float[] {1,0.85f,0.8f,1,0.2f,1,0,0.82f,0,0.65f,0.2f,0.52f,0.8f,0.48f,1,0.35f,1,0.18f,0.8f,0,0.2f,0,0,0.15f} } },
            { 'T', new float[][] { new float[] {0,1,1,1}, new float[] {0.5f,1,0.5f,0} } },
            { 'U', new float[][] { new float[] {0,1,0,0.2f,0.2f,0,0.8f,0,1,0.2f,1,1} } },
            { 'V', new float[][] { new float[] {0,1,0.5f,0,1,1} } },
            { 'W', new float[][] { new float[] {0,1,0.25f,0,0.5f,0.6f,0.75f,0,1,1} } },
            { 'x', new float[][] { new float[] {0,0.62f,1,0}, new float[] {0,0,1,0.62f} } },
            { 'Y', new float[][] { new float[] {0,1,0.5f,0.5f,1,1}, new float[] {0.5f,0.5f,0.5f,0} } },
            { '0', new float[][] { new float[] {0.2f,0,0,0.2f,0,0.8f,0.2f,1,0.8f,1,1,0.8f,1,0.2f,0.8f,0,0.2f,0} } },
            { '1', new float[][] { new float[] {0.1f,0.8f,0.6f,1,0.6f,0} } },
            { '2', new float[][] { new float[] {0,0.8f,0.2f,1,0.8f,1,1,0.8f,1,0.6f,0,0,1,0} } },
            { '3', new float[][] { new float[] {0,0.85f,0.2f,1,0.8f,1,1,0.82f,1,0.62f,0.75f,0.5f,1,0.38f,1,0.18f,0.8f,0,0.2f,0,0,0.15f}, new float[] {0.4f,0.5f,0.75f,0.5f} } },
            { '4', new float[][] { new float[] {0.8f,0,0.8f,1,0,0.35f,1,0.35f} } },
            { '5', new float[][] { new float[] {1,1,0.1f,1,0,0.55f,0.7f,0.6f,1,0.4f,1,0.18f,0.8f,0,0.2f,0,0,0.15f} } },
            { '6', new float[][] { new float[] {0.9f,1,0.3f,1,0,0.6f,0,0.2f,0.2f,0,0.8f,0,1,0.2f,1,0.4f,0.8f,0.55f,0.2f,0.55f,0,0.4f} } },
            { '7', new float[][] { new float[] {0,1,1,1,0.35f,0} } },
            { '8', new float[][] { new float[] {0.2f,0.5f,0,0.7f,0,0.85f,0.2f,1,0.8f,1,1,0.85f,1,0.7f,0.8f,0.5f,0.2f,0.5f,0,0.3f,0,0.15f,0.2f,0,0.8f,0,1,0.15f,1,0.3f,0.8f,0.5f} } },
            { '9', new float[][] { new float[] {0.1f,0,0.7f,0,1,0.4f,1,0.8f,0.8f,1,0.2f,1,0,0.8f,0,0.6f,0.2f,0.45f,0.8f,0.45f,1,0.6f} } }
        };
    }
}
