/*
 * Renders icons off-screen. Make and MakeItem call DrawPiece or DrawItem, and each of those hands
 * Draw a delegate that places the camera and light. Draw copies the prefab onto a hidden stage far
 * below the world and moves the copy to an unnamed layer. It then measures the copy's renderer
 * bounds, renders into a temporary texture under flat ambient light and keeps the pixels only if
 * LooksFine accepts them. Every static flag, render setting and active texture it changes is put
 * back in finally blocks, and the stage is destroyed. On an exception or a null result, the
 * callers load an embedded PNG through LoadSprite, which reaches LoadImage by reflection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;

namespace Wanted
{
    /// <summary>
    /// Draws icons for build pieces and items off-screen from their prefabs, with a picture compiled into
    /// the assembly as the fallback.
    /// </summary>
    internal static class Icon
    {
        /// <summary>
        /// Draw renders at twice this size, so drawn icons are 256 by 256 pixels.
        /// </summary>
        private const int Size = 128;

        /// <summary>
        /// Points from the centre of the piece toward the camera: to the right, a little above, and
        /// in front along negative z. DrawPiece normalizes it, so only its direction counts.
        /// </summary>
        private static readonly Vector3 DefaultView = new Vector3(0.42f, 0.28f, -1f);

        /// <summary>
        /// A build piece drawn over a transparent background, seen from <paramref name="view"/>. Where it
        /// can't be drawn, the embedded <paramref name="fallback"/> stands in.
        /// </summary>
        internal static Sprite Make(GameObject prefab, Vector3? view = null, Action<GameObject> pose = null, string fallback = "icon.png")
        {
            Sprite drawn = null;
            try
            {
                drawn = DrawPiece(prefab, view ?? DefaultView, pose);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[" + ModName + "] could not draw the build icon: " + e.Message);
            }
            // Draw returns null when there is no prefab, no graphics device, no visible renderer,
            // or a picture that LooksFine rejects. In each of those cases the embedded fallback is
            // loaded instead.
            return drawn != null ? drawn : LoadSprite(fallback);
        }

        /// <summary>
        /// An item drawn orthographically. <paramref name="look"/> points the camera; without it a view is
        /// picked from the item's shape. Where the drawing can't be taken - a headless server, say - the
        /// embedded <paramref name="fallback"/> stands in. With <paramref name="setIcon"/> the result
        /// becomes the item's first icon.
        /// </summary>
        internal static Sprite MakeItem(GameObject itemPrefab, bool setIcon = false, string fallback = null, Quaternion? look = null)
        {
            Sprite drawn = null;
            try { drawn = DrawItem(itemPrefab, look); }
            catch (Exception e)
            {
                Debug.LogWarning("[" + ModName + "] could not draw the icon of "
                    + (itemPrefab != null ? itemPrefab.name : "an item") + ": " + e.Message);
            }
            Sprite icon = drawn != null ? drawn : LoadSprite(fallback);
            if (setIcon && icon != null && itemPrefab != null)
            {
                ItemDrop drop = itemPrefab.GetComponent<ItemDrop>();
                if (drop != null)
                {
                    var shared = drop.m_itemData.m_shared;
                    // With more than one icon, the later ones are kept in a copy of the array.
                    // Otherwise a fresh one-slot array is used.
                    Sprite[] icons = shared.m_icons != null && shared.m_icons.Length > 1 ? (Sprite[])shared.m_icons.Clone() : new Sprite[1];
                    icons[0] = icon;
                    shared.m_icons = icons;
                }
            }
            return icon;
        }

        private static Sprite DrawPiece(GameObject prefab, Vector3 view, Action<GameObject> pose)
        {
            // CanDraw is false when there is no graphics device, so no rendering is attempted.
            if (prefab == null || !CanDraw) return null;
            Transform model = prefab.transform.Find("Model");
            // With a "Model" child, only that child is copied, and it is not stripped. Without
            // one, the whole prefab is copied and stripped of its scripts, because bare is true.
            GameObject source = model != null ? model.gameObject : prefab;
            // The 0.08 passed last means at least 8% of the sampled pixels must be covered for the
            // picture to count.
            return Draw(source, model == null, Quaternion.identity, pose, delegate(GameObject stage, Bounds bounds)
            {
                Camera camera = AddCamera(stage);
                camera.fieldOfView = 24f;
                camera.nearClipPlane = 0.1f;
                camera.farClipPlane = 60f;
                float edge = bounds.extents.magnitude;
                // The camera sits far enough back for the bounding sphere, radius
                // extents.magnitude, to fit the 24 degree field of view. For radius 1 that is 1 /
                // sin 12° ≈ 4.81, times 1.02 ≈ 4.91 units from the centre.
                camera.transform.position = bounds.center + view.normalized * (edge / Mathf.Sin(camera.fieldOfView * 0.5f * Mathf.Deg2Rad)) * 1.02f;
                camera.transform.LookAt(bounds.center);
                AddLight(stage, Quaternion.Euler(38f, 28f, 0f), 1.25f);
                return camera;
            }, 0.08f);
        }

        private static Sprite DrawItem(GameObject itemPrefab, Quaternion? look)
        {
            if (itemPrefab == null || !CanDraw) return null;
            Transform attach = itemPrefab.transform.Find("attach");
            // Items are always copied bare. With an "attach" child, only it is drawn, turned by
            // its own local rotation.
            return Draw(attach != null ? attach.gameObject : itemPrefab, true, attach != null ? attach.localRotation : Quaternion.identity, null, delegate(GameObject stage, Bounds bounds)
            {
                Camera camera = AddCamera(stage);
                camera.orthographic = true;
                Vector3 size = bounds.size;
                Quaternion rotation;
                // Without a given look, a flat item, whose height is at most 1.15 times both its
                // width and depth, is seen from above. Otherwise the camera looks along x when x
                // is the thinner side, or else along z. For example, size (1, 0.2, 0.5) gives the
                // top view.
                if (look.HasValue) rotation = look.Value;
                else if (size.y <= size.x * 1.15f && size.y <= size.z * 1.15f) rotation = Quaternion.LookRotation(Vector3.down, Vector3.forward);
                else if (size.x <= size.z) rotation = Quaternion.LookRotation(Vector3.right, Vector3.up);
                else rotation = Quaternion.LookRotation(Vector3.forward, Vector3.up);
                // The 45 degree roll about the view axis is added only to views picked from the
                // shape.
                if (!look.HasValue) rotation *= Quaternion.Euler(0f, 0f, 45f);
                camera.transform.rotation = rotation;

                Vector3 min = Vector3.positiveInfinity, max = Vector3.negativeInfinity;
                // Each of the eight bounds corners is taken into camera space. Bits 0, 1 and 2 of
                // i pick the sign on x, y and z, so i = 5 gives (+, -, +).
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = bounds.center + Vector3.Scale(bounds.extents, new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f));
                    Vector3 local = Quaternion.Inverse(rotation) * (corner - bounds.center);
                    min = Vector3.Min(min, local);
                    max = Vector3.Max(max, local);
                }
                Vector3 centre = (min + max) * 0.5f;
                // The orthographic size is half the visible height. The output is square, so the
                // larger of the projected width and height is used, with an 8% margin and a floor
                // of 0.01. A projected 2 by 1 box gives 1.08.
                camera.orthographicSize = Mathf.Max(0.01f, Mathf.Max(max.x - min.x, max.y - min.y) * 0.5f * 1.08f);
                float depth = max.z - min.z;
                // The camera is centred on the projected box, one unit in front of its nearest
                // corner. The far plane of depth + 2 then reaches one unit past the farthest
                // corner.
                camera.transform.position = bounds.center + rotation * new Vector3(centre.x, centre.y, min.z - 1f);
                camera.nearClipPlane = 0.01f;
                camera.farClipPlane = depth + 2f;
                // The light direction is given in camera space and then turned with the camera.
                Vector3 light = rotation * new Vector3(0.4f, -0.5f, 1f);
                AddLight(stage, Quaternion.LookRotation(light, rotation * Vector3.up), 1.3f);
                return camera;
            }, 0.02f);
        }

        private static Sprite Draw(GameObject source, bool bare, Quaternion turn, Action<GameObject> pose, Func<GameObject, Bounds, Camera> frame, float minCover)
        {
            int layer = Layer;
            // These globals are saved here and restored in the outer finally, even when drawing
            // throws.
            bool keepInit = ZNetView.m_forceDisableInit;
            bool keepTerrain = TerrainOp.m_forceDisableTerrainOps;
            RenderTexture keepActive = RenderTexture.active;
            RenderTexture target = null;
            Camera camera = null;
            GameObject stage = new GameObject(ModName + "IconStage");
            // The stage stays inactive while the copy is made and stripped, so the copy's scripts
            // are not woken before Strip removes them.
            stage.SetActive(false);
            stage.transform.position = new Vector3(0f, -3000f, 0f);
            try
            {
                // Both static flags stay raised while the copy is instantiated.
                ZNetView.m_forceDisableInit = true;
                TerrainOp.m_forceDisableTerrainOps = true;
                GameObject copy = UnityEngine.Object.Instantiate(source, stage.transform);
                copy.transform.localPosition = Vector3.zero;
                copy.transform.localRotation = turn;
                copy.SetActive(true);
                if (bare) Strip(copy);
                foreach (Transform t in copy.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = layer;
                // Pieces that are not stripped have every renderer switched on, including ones the
                // prefab leaves disabled.
                if (!bare)
                    foreach (Renderer r in copy.GetComponentsInChildren<Renderer>(true)) r.enabled = true;
                stage.SetActive(true);
                // The pose callback runs on the live copy before the bounds are measured, so
                // whatever it moves is framed.
                if (pose != null) pose(copy);
                Bounds bounds = new Bounds();
                bool found = false;
                // Only active renderers are listed. The first usable one seeds the bounds, so a
                // default box at the origin never widens them.
                foreach (Renderer r in copy.GetComponentsInChildren<Renderer>())
                {
                    if (!r.enabled || IsParticles(r)) continue;
                    if (!found) { bounds = r.bounds; found = true; }
                    else bounds.Encapsulate(r.bounds);
                }
                // With nothing visible, there is nothing to frame, and the caller falls back to
                // the embedded picture.
                if (!found) return null;
                camera = frame(stage, bounds);
                camera.cullingMask = 1 << layer;
                // The texture is a pooled temporary with a 24-bit depth buffer, and it is released
                // in finally.
                target = RenderTexture.GetTemporary(Size * 2, Size * 2, 24, RenderTextureFormat.ARGB32);
                camera.targetTexture = target;
                AmbientMode ambient = RenderSettings.ambientMode;
                Color ambientLight = RenderSettings.ambientLight;
                float reflection = RenderSettings.reflectionIntensity;
                // Flat grey ambient light and weak reflections stop scene lighting from colouring
                // the icon. The inner finally restores the settings even if Render throws.
                RenderSettings.ambientMode = AmbientMode.Flat;
                RenderSettings.ambientLight = new Color(0.5f, 0.5f, 0.5f);
                RenderSettings.reflectionIntensity = 0.25f;
                try { camera.Render(); }
                finally
                {
                    RenderSettings.ambientMode = ambient;
                    RenderSettings.ambientLight = ambientLight;
                    RenderSettings.reflectionIntensity = reflection;
                }
                // ReadPixels reads from the active render texture. The previous one is put back in
                // finally.
                RenderTexture.active = target;
                Texture2D tex = new Texture2D(target.width, target.height, TextureFormat.RGBA32, false);
                tex.ReadPixels(new Rect(0f, 0f, target.width, target.height), 0, 0);
                tex.Apply();
                // An accepted texture becomes owned by the sprite. A rejected one is destroyed on
                // the next line.
                if (LooksFine(tex, minCover)) return Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f), 100f);
                UnityEngine.Object.Destroy(tex);
                return null;
            }
            finally
            {
                ZNetView.m_forceDisableInit = keepInit;
                TerrainOp.m_forceDisableTerrainOps = keepTerrain;
                RenderTexture.active = keepActive;
                // The camera is detached from the texture before the texture goes back to the
                // pool.
                if (camera != null) camera.targetTexture = null;
                if (target != null) RenderTexture.ReleaseTemporary(target);
                // DestroyImmediate removes the stage, with its copy, camera and lights, before
                // Draw returns.
                UnityEngine.Object.DestroyImmediate(stage);
            }
        }

        private static bool IsParticles(Renderer r)
        {
            // Trail, line and particle renderers are left out of the framing bounds.
            return r is TrailRenderer || r is LineRenderer || r.GetType().Name == "ParticleSystemRenderer";
        }

        private static Camera AddCamera(GameObject stage)
        {
            GameObject child = new GameObject("IconCamera");
            child.transform.SetParent(stage.transform, false);
            Camera camera = child.AddComponent<Camera>();
            // The camera is disabled so it renders only when Draw calls Render.
            camera.enabled = false;
            camera.clearFlags = CameraClearFlags.SolidColor;
            // The clear colour is fully transparent, which LooksFine counts as uncovered
            // background.
            camera.backgroundColor = new Color(0f, 0f, 0f, 0f);
            camera.allowHDR = false;
            camera.allowMSAA = false;
            camera.cullingMask = 1 << Layer;
            return camera;
        }

        private static void AddLight(GameObject stage, Quaternion rotation, float intensity)
        {
            GameObject child = new GameObject("IconLight");
            child.transform.SetParent(stage.transform, false);
            child.transform.rotation = rotation;
            Light light = child.AddComponent<Light>();
            light.type = LightType.Directional;
            light.intensity = intensity;
            light.shadows = LightShadows.None;
            // Both the light and the camera are limited to the icon layer.
            light.cullingMask = 1 << Layer;
        }

        private static void Strip(GameObject copy)
        {
            // Every script on every object is destroyed unless a RequireComponent on another
            // script still in the list names its type. The list is walked backward so RemoveAt
            // skips nothing. Up to four passes let a required script go once its dependant is
            // gone. For example, with [A, B] where A requires B, pass one keeps B and destroys A,
            // and pass two destroys B.
            foreach (Transform t in copy.GetComponentsInChildren<Transform>(true))
            {
                List<MonoBehaviour> all = new List<MonoBehaviour>(t.GetComponents<MonoBehaviour>());
                for (int pass = 0; pass < 4 && all.Count > 0; pass++)
                {
                    for (int i = all.Count - 1; i >= 0; i--)
                    {
                        if (all[i] == null) all.RemoveAt(i);
                        else if (!Needed(all[i], all))
                        {
                            UnityEngine.Object.DestroyImmediate(all[i]);
                            all.RemoveAt(i);
                        }
                    }
                }
            }
            // Colliders and rigidbodies stay on the copy but are made inert.
            foreach (Collider c in copy.GetComponentsInChildren<Collider>(true)) c.enabled = false;
            foreach (Rigidbody b in copy.GetComponentsInChildren<Rigidbody>(true)) { b.isKinematic = true; b.detectCollisions = false; }
        }

        private static bool Needed(MonoBehaviour script, List<MonoBehaviour> others)
        {
            Type type = script.GetType();
            foreach (MonoBehaviour other in others)
            {
                if (other == null || other == script) continue;
                // A RequireComponent names up to three types in m_Type0, m_Type1 and m_Type2.
                foreach (RequireComponent requirement in other.GetType().GetCustomAttributes(typeof(RequireComponent), true))
                    if (Is(requirement.m_Type0, type) || Is(requirement.m_Type1, type) || Is(requirement.m_Type2, type)) return true;
            }
            return false;
        }

        private static bool Is(Type required, Type type)
        {
            // A script counts as required when it is the named type or derives from it.
            return required != null && required.IsAssignableFrom(type);
        }

        private static bool LooksFine(Texture2D tex, float minCover)
        {
            Color32[] pixels = tex.GetPixels32();
            int covered = 0;
            long sum = 0;
            // Every seventh pixel is sampled. One with alpha above 40 counts as covered and adds
            // its red, green and blue to the sum.
            for (int i = 0; i < pixels.Length; i += 7)
            {
                Color32 c = pixels[i];
                if (c.a <= 40) continue;
                covered++;
                sum += c.r + c.g + c.b;
            }
            // This equals the number of sampled indices: 65536 pixels give 9363 samples, so a
            // minCover of 0.08 needs more than 749 covered. The covered pixels' mean channel sum
            // must also exceed 60, using integer division.
            int samples = pixels.Length / 7 + 1;
            return covered > samples * minCover && sum / Math.Max(1, covered) > 60;
        }

        private static int _layer = -1;
        private static int Layer
        {
            get
            {
                if (_layer < 0)
                {
                    // Take the highest layer that has no name, so the camera sees nothing of the game world.
                    _layer = 31;
                    // Layers 0 to 7 are never chosen. If every layer from 8 to 31 is named, 31 is
                    // used anyway, and the result is cached.
                    for (int i = 31; i >= 8; i--) if (string.IsNullOrEmpty(LayerMask.LayerToName(i))) { _layer = i; break; }
                }
                return _layer;
            }
        }

        private static bool CanDraw
        {
            // A headless or batch-mode run has the Null device type.
            get { return SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null; }
        }

        private static string ModName
        {
            // The assembly name prefixes log messages and names the stage.
            get { return typeof(Icon).Assembly.GetName().Name; }
        }

        /// <summary>LoadImage lives in UnityEngine.ImageConversionModule, so it is looked up by reflection.</summary>
        private static readonly MethodInfo LoadImageMethod = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule")
            ?.GetMethod("LoadImage", new[] { typeof(Texture2D), typeof(byte[]) });
        private static bool LoadImage(Texture2D tex, byte[] data)
        {
            // Returns false when the method could not be found, so LoadEmbedded returns null.
            return LoadImageMethod != null && (bool)LoadImageMethod.Invoke(null, new object[] { tex, data });
        }

        /// <summary>A PNG compiled into the assembly as the resource <paramref name="name"/>.</summary>
        internal static Texture2D LoadEmbedded(string name)
        {
            // The name must be the full manifest resource name. A missing resource gives null.
            if (string.IsNullOrEmpty(name)) return null;
            using (Stream stream = typeof(Icon).Assembly.GetManifestResourceStream(name))
            {
                if (stream == null) return null;
                byte[] data = new byte[stream.Length];
                stream.Read(data, 0, data.Length);
                // The 2 by 2 texture is only a start; LoadImage resizes it to the PNG.
                Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                return LoadImage(tex, data) ? tex : null;
            }
        }

        /// <summary>A PNG compiled into the assembly, as a sprite.</summary>
        internal static Sprite LoadSprite(string name)
        {
            Texture2D tex = LoadEmbedded(name);
            // Uses the same centre pivot and 100 pixels per unit as drawn icons.
            return tex == null ? null : Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f), 100f);
        }
    }
}
