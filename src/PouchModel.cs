using System.Collections.Generic;
using UnityEngine;

namespace Wanted;

/// <summary>
/// A coin purse built at runtime out of revolved shapes, drawn with materials borrowed from the game so it carries the game's own
/// shader.
/// </summary>
internal static class PouchModel
{
    private static readonly Dictionary<string, Material> _materials = new();
    private static readonly Dictionary<string, Mesh> _rods = new();
    private static Material _basis;
    private static Texture2D _mottle;

    /// <summary>
    /// The pouch, turned to face aft. Null if no material could be borrowed.
    /// </summary>
    public static GameObject Make(Transform parent, ZNetScene scene)
    {
        // Mat copies the borrowed material, so the pouch is only built once a basis exists.
        if (Basis(scene) == null) return null;

        GameObject root = new("wanted_pouch_model");
        root.transform.SetParent(parent, false);
        // Turns the model half a turn about the vertical axis so its front faces aft.
        root.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
        // The seed is fixed, so every pouch comes out the same shape. Each Range call below takes
        // the next draw from this one generator, so adding, removing or reordering a call reshapes
        // everything drawn after it.
        Pouch(root, new System.Random(17));
        return root;
    }

    // The material a pouch is cut in. Borrowed from vanilla rather than made, because a vanilla material brings the vanilla shader.
    private static Material Basis(ZNetScene scene)
    {
        // Only a found material is cached. A failed lookup is tried again on the next call.
        if (_basis != null) return _basis;
        if (scene == null) return null;

        // The prefabs are tried in order and the first renderer with a material wins.
        foreach (string prefab in new[] { "MeadHealthMinor", "Wood", "AxeStone" })
        {
            GameObject vanilla = scene.GetPrefab(prefab);
            MeshRenderer source = vanilla != null ? vanilla.GetComponentInChildren<MeshRenderer>(true) : null;
            if (source != null && source.sharedMaterial != null) return _basis = source.sharedMaterial;
        }
        return null;
    }

    /// <summary>
    /// A purse for its coins: a hide bag narrowing to a drawn neck, a patch on its belly, a drawstring around the neck, two cords
    /// hanging from it with wooden beads on their ends, a loop to hold it by, and a handful of coins standing in its mouth.
    /// </summary>
    private static void Pouch(GameObject root, System.Random rnd)
    {
        Color hide = new(0.42f, 0.27f, 0.15f);
        Warp skin = new(rnd, 0.14f, 0.05f, 0.30f, 0.14f);

        Add(root, "bag", Lathe(new[]
        {
            V(0f, -0.150f), V(0.030f, -0.147f), V(0.050f, -0.130f), V(0.059f, -0.10f), V(0.056f, -0.07f),
            V(0.042f, -0.05f), V(0.019f, -0.036f), V(0.021f, -0.028f), V(0.034f, -0.016f), V(0.031f, -0.011f),
            V(0.016f, -0.020f), V(0.00f, -0.024f)
        }, 8, 0f, skin, crease: 66f), Mat(hide, 0.12f));

        // A darker patch stitched onto the front of the bag.
        GameObject patch = Add(root, "patch", Lathe(new[]
        {
            V(0f, -0.002f), V(0.018f, -0.002f), V(0.020f, 0f), V(0.018f, 0.002f), V(0f, 0.002f)
        }, 7), Mat(new Color(0.28f, 0.17f, 0.09f), 0.10f), new Vector3(0f, -0.098f, 0.054f));
        // The patch is stood upright by the 90 degree turn and spun by a random angle about its
        // own face.
        patch.transform.localRotation = Quaternion.Euler(90f, 0f, Range(rnd, -20f, 20f));

        // The cord drawn around the neck, tilted a little off level.
        Material cord = Mat(new Color(0.22f, 0.15f, 0.08f), 0.05f);
        GameObject drawstring = Add(root, "drawstring", Ring(0.021f, 0.0032f, 9, 5), cord, new Vector3(0f, -0.034f, 0f));
        drawstring.transform.localRotation = Quaternion.Euler(Range(rnd, -6f, 6f), 0f, Range(rnd, -6f, 6f));

        // Two cord ends hanging from the drawstring with a wooden bead on each, and a loop the pouch is held by.
        Material wood = Mat(new Color(0.75f, 0.68f, 0.50f), 0.4f);
        foreach (float side in new[] { -1f, 1f })
        {
            Vector3 start = new Vector3(0.012f * side, -0.036f, 0.018f);
            Vector3 end = start + new Vector3(0.008f * side + Range(rnd, -0.004f, 0.004f), -0.040f - Range(rnd, 0f, 0.012f), 0.008f);
            Rod(root, start, end, 0.0022f, cord, 5, 0f, 0f);
            Add(root, "bead", Lathe(new[] { V(0f, -0.005f), V(0.004f, -0.003f), V(0.005f, 0f), V(0.004f, 0.003f), V(0f, 0.005f) }, 6),
                wood, end);
        }
        // These three rods form the loop above the neck: two rise from the back of the drawstring
        // and the third bridges their tops.
        Rod(root, new Vector3(-0.012f, -0.030f, -0.008f), new Vector3(-0.004f, 0f, 0f), 0.0035f, cord);
        Rod(root, new Vector3(0.012f, -0.030f, -0.008f), new Vector3(0.004f, 0f, 0f), 0.0035f, cord);
        Rod(root, new Vector3(-0.004f, 0f, 0f), new Vector3(0.004f, 0f, 0f), 0.0035f, cord);

        // Yellow metal with a faint glow.
        Material coins = Mat(new Color(0.92f, 0.72f, 0.26f), 0.75f, 0.15f);
        for (int c = 0; c < 3; c++)
        {
            // Each coin stands 0.002 above the one before it, so the stacked coins sit at
            // different heights.
            Vector3 at = new Vector3(Range(rnd, -0.012f, 0.012f), -0.016f + c * 0.002f, Range(rnd, -0.01f, 0.01f));
            GameObject coin = Add(root, "coin", Lathe(new[] { V(0f, -0.0012f), V(0.011f, -0.0012f), V(0.011f, 0.0012f), V(0f, 0.0012f) }, 9),
                coins, at);
            coin.transform.localRotation = Quaternion.Euler(Range(rnd, -50f, 50f), Range(rnd, 0f, 360f), Range(rnd, -50f, 50f));
        }
    }

    private static Vector2 V(float x, float y) => new(x, y);

    private static float Range(System.Random rnd, float min, float max) => min + (float)rnd.NextDouble() * (max - min);

    // A point of a profile laid flat at depth z, bowed back by the square of its x.
    private static Vector3 P3(Vector2 point, float z, float bow) => new(point.x, point.y, z - bow * point.x * point.x);

    private static GameObject Add(GameObject root, string name, Mesh mesh, Material material, Vector3? at = null)
    {
        GameObject piece = new(name);
        piece.transform.SetParent(root.transform, false);
        if (at.HasValue) piece.transform.localPosition = at.Value;
        piece.AddComponent<MeshFilter>().sharedMesh = mesh;
        piece.AddComponent<MeshRenderer>().sharedMaterial = material;
        return piece;
    }

    /// <summary>
    /// A round rod between two points. With a <paramref name="bow"/> it is laid as four straight pieces along a curve bowed back from
    /// depth <paramref name="lift"/>.
    /// </summary>
    private static void Rod(GameObject root, Vector3 start, Vector3 end, float radius, Material material, int sides = 5,
        float bow = 0f, float lift = 0f)
    {
        if (bow > 0f)
        {
            // The start is bent onto the same curve as the piece ends, so the four pieces join end
            // to end.
            Vector3 last = P3(new Vector2(start.x, start.y), lift, bow);
            for (int piece = 1; piece <= 4; piece++)
            {
                Vector3 through = Vector3.Lerp(start, end, piece / 4f);
                Vector3 drawn = P3(new Vector2(through.x, through.y), lift, bow);
                Rod(root, last, drawn, radius, material, sides, 0f, 0f);
                last = drawn;
            }
            return;
        }

        // One unit-long mesh per radius and side count, stretched to length.
        string key = radius.ToString("0.0000") + "/" + sides.ToString();
        // The null test also catches a mesh Unity has destroyed, which then compares equal to
        // null.
        if (!_rods.TryGetValue(key, out Mesh body) || body == null)
            _rods[key] = body = Lathe(new[] { V(0f, -0.15f * radius), V(radius, -0.15f * radius), V(radius, 1f), V(0f, 1f) }, sides);

        Vector3 span = end - start;
        GameObject part = Add(root, "cord", body, material, start);
        // A zero-length span falls back to straight up, and its y scale of 0 then flattens the
        // piece.
        part.transform.localRotation = Quaternion.FromToRotation(Vector3.up, span.sqrMagnitude > 1e-10f ? span.normalized : Vector3.up);
        part.transform.localScale = new Vector3(1f, span.magnitude, 1f);
    }

    /// <summary>
    /// A copy of the borrowed material in the given colour and gloss, with its own maps stripped and the mottle laid over it. Shared
    /// per colour, gloss and glow.
    /// </summary>
    private static Material Mat(Color colour, float gloss, float glow = 0f)
    {
        // Materials are shared by this key. Changing one shared material changes every piece that
        // uses it.
        string key = ColorUtility.ToHtmlStringRGB(colour) + gloss.ToString("0.00") + glow.ToString("0.0");
        // The null test catches a cached material that Unity has destroyed.
        if (_materials.TryGetValue(key, out Material cached) && cached != null) return cached;

        Material material = new(_basis) { name = "wanted_" + key, color = colour };
        if (material.HasProperty("_MainTex")) material.mainTexture = Mottle();
        foreach (string map in new[] { "_BumpMap", "_MetallicGlossMap", "_OcclusionMap", "_EmissionMap", "_DetailAlbedoMap", "_DetailNormalMap" })
            if (material.HasProperty(map)) material.SetTexture(map, null);
        // The maps were cleared above, so their keywords are turned off too. Otherwise the shader
        // variant would still sample the empty slots.
        material.DisableKeyword("_NORMALMAP");
        material.DisableKeyword("_METALLICGLOSSMAP");
        if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", 0f);
        if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", gloss);
        if (glow > 0f && material.HasProperty("_EmissionColor"))
        {
            material.EnableKeyword("_EMISSION");
            material.SetColor("_EmissionColor", colour * glow);
        }
        else
        {
            material.DisableKeyword("_EMISSION");
        }
        _materials[key] = material;
        return material;
    }

    private static Texture2D Mottle()
    {
        if (_mottle != null) return _mottle;
        System.Random rnd = new(5);
        // Five lattice points span four cells. The last cell reads ix + 1 = 4. For example, at x =
        // 31: gx = 3.875, ix = 3, fx = 0.875.
        float[,] lattice = new float[5, 5];
        for (int y = 0; y < 5; y++)
            for (int x = 0; x < 5; x++)
                lattice[x, y] = (float)rnd.NextDouble();

        Color[] pixels = new Color[32 * 32];
        for (int y = 0; y < 32; y++)
            for (int x = 0; x < 32; x++)
            {
                // Four lattice cells across a 32-pixel tile, blended, with a little per-pixel grain on top.
                float gx = x / 32f * 4f, gy = y / 32f * 4f;
                int ix = (int)gx, iy = (int)gy;
                float fx = gx - ix, fy = gy - iy;
                float top = Mathf.Lerp(lattice[ix, iy], lattice[ix + 1, iy], fx);
                float bottom = Mathf.Lerp(lattice[ix, iy + 1], lattice[ix + 1, iy + 1], fx);
                // The brightness runs from 0.76 to 1.0 (0.76 + 0.14 + 0.10), so the mottle only
                // darkens the colour it is multiplied with.
                float clear = 0.76f + 0.14f * Mathf.Lerp(top, bottom, fy) + 0.10f * (float)rnd.NextDouble();
                pixels[y * 32 + x] = new Color(clear, clear, clear, 1f);
            }

        _mottle = new Texture2D(32, 32, TextureFormat.RGBA32, false)
            { name = "wanted_mottle", wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Point };
        _mottle.SetPixels(pixels);
        // Once applied, the pixels are no longer kept readable on the CPU, so SetPixels cannot be
        // used on this texture afterwards.
        _mottle.Apply(updateMipmaps: false, makeNoLongerReadable: true);
        return _mottle;
    }

    /// <summary>
    /// A profile of (radius, height) points revolved about the vertical axis in <paramref name="sides"/> steps, optionally warped.
    /// Every triangle gets its own corners; normals are smoothed across edges sharper than <paramref name="crease"/> degrees apart.
    /// </summary>
    private static Mesh Lathe(Vector2[] profile, int sides, float phase = 0f, Warp warp = null, float crease = 66f)
    {
        List<Vector3> corners = new();
        List<Vector2> coords = new();
        List<int> indices = new();
        for (int ring = 0; ring < profile.Length - 1; ring++)
        {
            Vector2 lower = profile[ring], upper = profile[ring + 1];
            for (int side = 0; side < sides; side++)
            {
                float from = (side + phase) * Mathf.PI * 2f / sides;
                float to = (side + 1 + phase) * Mathf.PI * 2f / sides;
                int first = corners.Count;
                corners.Add(P(lower, from, warp));
                corners.Add(P(lower, to, warp));
                corners.Add(P(upper, to, warp));
                corners.Add(P(upper, from, warp));
                float u0 = (float)side / sides, u1 = (float)(side + 1) / sides;
                // V is the height times 4, so the mottle repeats every 0.25 units up the profile.
                coords.Add(new Vector2(u0, lower.y * 4f));
                coords.Add(new Vector2(u1, lower.y * 4f));
                coords.Add(new Vector2(u1, upper.y * 4f));
                coords.Add(new Vector2(u0, upper.y * 4f));
                // A ring on the axis has no width, so its half of the quad is skipped.
                if (lower.x > 1e-5f)
                {
                    indices.Add(first);
                    indices.Add(first + 3);
                    indices.Add(first + 1);
                }
                indices.Add(first + 1);
                indices.Add(first + 3);
                indices.Add(first + 2);
            }
        }

        // Degenerate triangles are dropped.
        List<Vector3> verts = new();
        List<Vector2> uvs = new();
        List<int> tris = new();
        for (int t = 0; t < indices.Count; t += 3)
        {
            Vector3 a = corners[indices[t]], b = corners[indices[t + 1]], c = corners[indices[t + 2]];
            // The threshold is on the squared cross product, so it drops faces whose doubled area
            // is below 1e-8.
            if (Vector3.Cross(b - a, c - a).sqrMagnitude < 1e-16f) continue;
            int next = verts.Count;
            verts.Add(a);
            verts.Add(b);
            verts.Add(c);
            uvs.Add(coords[indices[t]]);
            uvs.Add(coords[indices[t + 1]]);
            uvs.Add(coords[indices[t + 2]]);
            tris.Add(next);
            tris.Add(next + 1);
            tris.Add(next + 2);
        }

        Mesh mesh = new() { name = "wanted_lathe" };
        mesh.SetVertices(verts);
        mesh.SetUVs(0, uvs);
        mesh.SetTriangles(tris, 0);
        mesh.SetNormals(SoftNormals(verts, crease));
        mesh.RecalculateBounds();
        return mesh;
    }

    // A torus of major radius <paramref name="major"/> and tube radius <paramref name="minor"/>.
    private static Mesh Ring(float major, float minor, int sides, int around)
    {
        Vector2[] profile = new Vector2[around + 1];
        for (int step = 0; step <= around; step++)
        {
            // The profile starts at the bottom of the tube. Its last point repeats the first,
            // closing the circle.
            float angle = -Mathf.PI / 2f + step * Mathf.PI * 2f / around;
            profile[step] = V(major + Mathf.Cos(angle) * minor, Mathf.Sin(angle) * minor);
        }
        return Lathe(profile, sides);
    }

    private static Vector3 P(Vector2 point, float angle, Warp warp)
    {
        if (warp == null) return new Vector3(Mathf.Sin(angle) * point.x, point.y, -Mathf.Cos(angle) * point.x);
        return warp.Apply(point, angle);
    }

    // Per-corner normals: each corner averages the faces meeting at its position whose normals lie within the crease angle of its own.
    private static List<Vector3> SoftNormals(List<Vector3> verts, float crease)
    {
        // These face normals are left unnormalised, so larger faces weigh more in the averages
        // below.
        Vector3[] faces = new Vector3[verts.Count / 3];
        for (int face = 0; face < faces.Length; face++)
            faces[face] = Vector3.Cross(verts[face * 3 + 1] - verts[face * 3], verts[face * 3 + 2] - verts[face * 3]);

        Dictionary<Vector3Int, List<int>> shared = new();
        for (int corner = 0; corner < verts.Count; corner++)
        {
            // Positions are snapped to a 1e-5 grid so corners that were computed separately but
            // match still share a group.
            Vector3 scaled = verts[corner] * 100000f;
            Vector3Int spot = new(Mathf.RoundToInt(scaled.x), Mathf.RoundToInt(scaled.y), Mathf.RoundToInt(scaled.z));
            if (!shared.TryGetValue(spot, out List<int> group)) shared[spot] = group = new List<int>();
            group.Add(corner);
        }

        // A crease of 66 degrees gives a limit of about 0.41. Neighbouring faces tilted further
        // than that keep a hard edge.
        float limit = Mathf.Cos(crease * Mathf.Deg2Rad);
        Vector3[] normals = new Vector3[verts.Count];
        foreach (List<int> group in shared.Values)
        {
            foreach (int corner in group)
            {
                Vector3 own = faces[corner / 3].normalized;
                Vector3 sum = Vector3.zero;
                foreach (int other in group)
                    if (Vector3.Dot(own, faces[other / 3].normalized) >= limit) sum += faces[other / 3];
                // A corner whose own face is dropped from the sum still gets a usable normal from
                // its own face.
                normals[corner] = sum.sqrMagnitude > 0f ? sum.normalized : own;
            }
        }
        return new List<Vector3>(normals);
    }

    /// <summary>
    /// An uneven shape for a revolved profile: a wobbling radius, a rim that tips up and down around the turn, and a lean of the
    /// whole body to one side.
    /// </summary>
    private sealed class Warp
    {
        private readonly Vector2 _lean;
        private readonly float _wobble;
        private readonly float _tip;
        private readonly float _height;
        private readonly float _phase1;
        private readonly float _phase2;
        private readonly float _phase3;

        public Warp(System.Random rnd, float wobble, float lean, float tip, float height)
        {
            _wobble = wobble;
            _tip = tip;
            // The floor keeps the division by _height in Apply away from zero.
            _height = Mathf.Max(height, 0.001f);
            _phase1 = Range(rnd, 0f, Mathf.PI * 2f);
            _phase2 = Range(rnd, 0f, Mathf.PI * 2f);
            _phase3 = Range(rnd, 0f, Mathf.PI * 2f);
            float heading = Range(rnd, 0f, Mathf.PI * 2f);
            // The lean grows with height, so points at y = 0 stay put. With lean 0.05 and factor
            // 0.6 to 1, the bottom of the bag at y = -0.15 shifts by 0.0045 to 0.0075.
            _lean = new Vector2(Mathf.Cos(heading), Mathf.Sin(heading)) * lean * Range(rnd, 0.6f, 1f);
        }

        public Vector3 Apply(Vector2 point, float angle)
        {
            // The point.y * 25 term turns the wobble pattern with height, so the bulges twist down
            // the bag instead of lining up.
            float radius = point.x * (1f + _wobble * (0.6f * Mathf.Sin(2f * angle + _phase1 + point.y * 25f)
                + 0.4f * Mathf.Sin(3f * angle + _phase2)));
            float height = point.y + _tip * radius * Mathf.Sin(angle + _phase3) * Mathf.Clamp01(1f + point.y / _height);
            return new Vector3(Mathf.Sin(angle) * radius + _lean.x * point.y, height, -Mathf.Cos(angle) * radius + _lean.y * point.y);
        }
    }
}
