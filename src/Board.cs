/*
 * Builds a notice-board building piece by cloning the game's personal chest prefab and dressing it
 * with posts, planks, a roof, notice cards, pins, a coin pouch and colliders made from the game's
 * own meshes and materials. A Harmony postfix on ZNetScene.Awake calls Register, which builds the
 * prefab once, hands it to PieceReload for the hammer's piece table and for boards already
 * standing, then applies the configured cost and crafting station. Forget drops the cached prefab,
 * table, holder and plank material so the next Register builds afresh. Build must move the chest
 * parts into their own parent before anything else is added, or the new parts would be swept in
 * with them.
 */
using System;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace Wanted
{
    /// <summary>
    /// Static state here outlives a single scene: the prefab and its holder persist until Forget
    /// clears them.
    /// </summary>
    internal static class Board
    {
        public const string PrefabName = "melvorio_wanted_board";
        public const string PieceName = "$wanted_board";
        /// <summary>
        /// Count of notice slots that AddNotices builds, laid out as two rows of five (column i %
        /// 5, top row for i below 5).
        /// </summary>
        public const int Slots = 10;

        /// <summary>
        /// Null until Build succeeds, and again after Forget; Register only builds while it is
        /// null.
        /// </summary>
        internal static GameObject Prefab;
        /// <summary>
        /// Last piece table seen, kept so a later Register that finds no hammer table can still
        /// pass one to PieceReload and Unload.
        /// </summary>
        private static PieceTable _table;
        /// <summary>
        /// Inactive parent of the prefab, so the clone's components stay dormant in the hierarchy
        /// instead of acting as a live chest.
        /// </summary>
        private static GameObject _holder;
        // One material for all the bound planks: Valheim's "plank" shader warps its own
        // surface, which reads from a level stand-point as a crease across the middle.
        private static Material _flatPlanks;
        private const float PostX = 0.98f;
        private const float PostZ = 0.52f;
        private const float PostHeight = 3f;
        private const float PostRadius = 0.15f;
        /// <summary>
        /// PostSink is used both as each panel plank's height and as the post colliders' width and
        /// depth; four planks of 0.3 fill exactly PanelTop minus PanelBottom (1.2).
        /// </summary>
        private const float PostSink = 0.3f;
        private readonly static Vector3 ChestAt = new Vector3(0.5f, 0f, 0.18f); // Centre of the box, between the posts
        private const float ChestScale = 1.1f;
        /// <summary>
        /// Added to a half turn in MoveChest, so the box sits at 202 degrees about the vertical
        /// axis.
        /// </summary>
        private const float ChestTurn = 22f;
        /// <summary>
        /// Made from the first chest renderer's material and then given to every chest renderer.
        /// </summary>
        private static Material _stain;
        private const float PanelBottom = 1f;
        private const float PanelTop = 2.2f;
        private const float PlankDepth = 0.05f;

        public static void Register(ZNetScene scene)
        {
            if (scene == null) return;

            if (Prefab == null) Prefab = Build(scene);
            if (Prefab == null) return;

            var hammer = scene.GetPrefab("Hammer");
            // The hammer's build pieces come from its ItemDrop shared data; any missing link
            // leaves table null.
            var table = hammer != null ? hammer.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces : null;
            if (table != null) _table = table;
            // Falls back to the table remembered from an earlier call when the hammer gives none.
            PieceReload.ReplacePrefab(scene, Prefab, table != null ? table : _table);

            // Returns how many boards already placed in the world were updated; only a positive
            // count is logged.
            var stood = PieceReload.Reattach(scene, Prefab);
            if (stood > 0) Plugin.Log.LogInfo($"Gave {stood} standing board(s) this copy's components");

            // Runs after the prefab is registered, reading the config values fresh each time it is
            // called.
            ApplyCost();
            Plugin.Synced.NeedsServer(Prefab);
        }

        public static void ApplyCost()
        {
            // Does nothing before a prefab exists or if the clone lost its Piece.
            var piece = Prefab != null ? Prefab.GetComponent<Piece>() : null;
            if (piece == null) return;
            Costs.Apply(piece, Plugin.BoardCost.Value, Plugin.Log);
            Costs.ApplyStation(piece, Plugin.BoardStation.Value, Plugin.Log);
        }

        public static void Unload()
        {
            PieceReload.UnloadPiece(Prefab, _table);
        }

        public static void Forget()
        {
            Prefab = null;
            _table = null;
            // The holder is destroyed unless the item-reload setting keeps it; the reference is
            // dropped either way so Build makes a new one.
            if (!ItemReload.KeepOnUnload && _holder != null) UnityEngine.Object.Destroy(_holder);
            _holder = null;
            Paper.Forget();
            // Cleared so the next Flatten makes a fresh plank material for the fresh prefab.
            _flatPlanks = null;
        }

        private static GameObject Build(ZNetScene scene)
        {
            // The personal chest supplies the Piece, the Container and the box model the board
            // starts from.
            var original = scene.GetPrefab("piece_chest_private");
            if (original == null)
            {
                Plugin.Log.LogWarning("The game has no personal chest to copy: no Wanted board this session");
                return null;
            }

            _holder = new GameObject("Wanted_prefabs");
            _holder.SetActive(false);
            // Survives scene loads, which is why Forget has to destroy it explicitly.
            UnityEngine.Object.DontDestroyOnLoad(_holder);

            // Instantiated under the inactive holder, so the clone is inactive in the hierarchy
            // from the start.
            var clone = UnityEngine.Object.Instantiate(original, _holder.transform);
            clone.name = PrefabName;

            var piece = clone.GetComponent<Piece>();
            piece.m_name = PieceName;
            piece.m_description = "$wanted_board_desc";

            var container = clone.GetComponent<Container>();
            if (container != null)
            {
                container.m_name = "$wanted_box";
                // Opened to everyone, with five by two cells, ten in all.
                container.m_privacy = Container.PrivacySetting.Public;
                container.m_width = 5;
                container.m_height = 2;
            }

            // Must come before DressChest, which looks the box up by the "wanted_chest" name this
            // creates.
            MoveChest(clone);
            // Each look step is guarded on its own: a failure is logged and the board is still
            // returned, just plainer.
            try { DressChest(clone.transform.Find("wanted_chest"), scene); }
            catch (Exception e) { Plugin.Log.LogWarning("Wanted box look: " + e.Message); }
            try { AddLook(clone, scene); }
            catch (Exception e) { Plugin.Log.LogWarning("Wanted board look: " + e); }

            clone.AddComponent<NoticeBoard>();

            try { piece.m_icon = Icon.Make(clone); }
            catch (Exception e) { Plugin.Log.LogWarning("Wanted board icon: " + e.Message); }
            // If the icon could not be rendered, the chest's own icon is reused.
            if (piece.m_icon == null) piece.m_icon = original.GetComponent<Piece>().m_icon;

            return clone;
        }

        /// <summary>
        /// Everything of the copied box inside a parent of its own, placed and turned
        /// beside the panel. The box's snap points go.
        /// </summary>
        private static void MoveChest(GameObject board)
        {
            var chest = new GameObject("wanted_chest").transform;
            chest.SetParent(board.transform, false);
            // ToList takes a snapshot because reparenting children while enumerating the transform
            // would change the list being walked.
            foreach (var child in board.transform.Cast<Transform>().ToList())
            {
                // The new parent is already one of the board's children and must not be moved into
                // itself.
                if (child == chest) continue;
                // Snap points are destroyed at once rather than at frame end, so none linger on
                // the prefab.
                if (child.CompareTag("snappoint")) { UnityEngine.Object.DestroyImmediate(child.gameObject); continue; }
                child.SetParent(chest, false);
            }

            chest.localPosition = ChestAt;
            chest.localRotation = Quaternion.Euler(0f, 180f + ChestTurn, 0f);
            chest.localScale = Vector3.one * ChestScale;
        }

        /// <summary>
        /// The copied box recoloured rather than replaced, and a label laid on it.
        /// </summary>
        private static void DressChest(Transform chest, ZNetScene scene)
        {
            if (chest == null) return;
            foreach (var renderer in chest.GetComponentsInChildren<MeshRenderer>(true))
            {
                var shared = renderer.sharedMaterial;
                // Materials whose names start with "snow" are left as they are.
                if (shared == null || shared.name.StartsWith("snow", StringComparison.Ordinal)) continue;

                // Built only once, so every chest renderer shares the same recoloured material.
                if (_stain == null)
                {
                    // A material of our own over the game's chest texture: tinting the
                    // shared material itself would reskin every chest in the world.
                    // Failing to read the texture leaves only a colour tint.
                    _stain = new Material(shared) { name = "wanted_box_stain" };
                    var pale = Recolour(shared.mainTexture);
                    // Without a readable texture, a fixed brownish colour tint is used instead,
                    // when the shader has _Color.
                    if (pale != null) _stain.mainTexture = pale;
                    else if (_stain.HasProperty("_Color")) _stain.SetColor("_Color", new Color(0.72f, 0.64f, 0.58f));
                }
                renderer.sharedMaterial = _stain;
            }

            // No label material means no plate; the box stays unlabelled.
            var label = Paper.Label(scene);
            if (label == null) return;
            var plate = new GameObject("wanted_label");
            plate.transform.SetParent(chest, false);
            plate.transform.localPosition = new Vector3(0.115f, 0.44f, 0.262f);
            plate.transform.localRotation = Quaternion.Euler(-8f, 180f, 4f);
            plate.transform.localScale = new Vector3(0.10f, 0.13f, 1f);
            // A fresh quad mesh, scaled by the plate's transform to 0.10 by 0.13.
            plate.AddComponent<MeshFilter>().sharedMesh = QuadMesh();
            plate.AddComponent<MeshRenderer>().sharedMaterial = label;
        }

        /// <summary>
        /// A readable copy of the box's texture with its colours shifted: the grain
        /// survives because it's the same pixels, only recoloured.
        /// </summary>
        private static Texture2D Recolour(Texture source)
        {
            if (source == null) return null;
            // Blitting into a temporary render texture lets the pixels be read even when the
            // source texture itself is not readable.
            var temp = RenderTexture.GetTemporary(source.width, source.height, 0, RenderTextureFormat.ARGB32);
            var previous = RenderTexture.active;
            try
            {
                Graphics.Blit(source, temp);
                // ReadPixels reads from whatever render texture is active, so the temporary one is
                // made active first.
                RenderTexture.active = temp;
                var tex = new Texture2D(source.width, source.height, TextureFormat.RGBA32, true)
                {
                    name = "wanted_box",
                    wrapMode = source.wrapMode,
                };
                tex.ReadPixels(new Rect(0, 0, source.width, source.height), 0, 0);
                var pixels = tex.GetPixels();
                var tint = new Color(0.66f, 0.48f, 0.26f);
                for (var i = 0; i < pixels.Length; i++)
                {
                    var c = pixels[i];
                    Color.RGBToHSV(c, out _, out var sat, out var val);
                    // Neutral greys - the hinges, the lid's shadow line - take the
                    // tint instead of the wood treatment.
                    pixels[i] = sat < 0.22f
                        ? Color.Lerp(c, tint * Mathf.Clamp01(val * 1.25f), 0.6f)
                        : Color.HSVToRGB(0.075f, Mathf.Clamp01(sat * 0.72f), Mathf.Clamp01(val * 0.82f));
                    // The original alpha is kept whichever branch ran.
                    pixels[i].a = c.a;
                }
                tex.SetPixels(pixels);
                // Passing true rebuilds the mipmaps from the recoloured pixels.
                tex.Apply(true);
                return tex;
            }
            catch (Exception e)
            {
                Plugin.Log.LogInfo($"Could not recolour the box ({e.Message}): it's only darkened");
                return null;
            }
            finally
            {
                // Restores the previous active render texture and frees the temporary one even if
                // reading failed.
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(temp);
            }
        }

        /// <summary>
        /// The panel's front face, in front of the posts.
        /// </summary>
        private static float PanelFront { get { return PostZ - 0.2f; } }

        /// <summary>
        /// The board in the game's own woods: two log posts, four planks making the
        /// panel with a beam along its top and foot, a pitched plank roof with a
        /// ridge beam, then the notices, the coin pouch and the colliders.
        /// </summary>
        private static void AddLook(GameObject board, ZNetScene scene)
        {
            // Paths inside the game's log pole and beam prefabs; if either is missing, the board
            // is left as only its box.
            var origPole = scene.GetPrefab("wood_pole_log")?.transform.Find("New/log (1)");
            var origPlank = scene.GetPrefab("wood_beam")?.transform.Find("new");
            if (origPole == null || origPlank == null)
            {
                Plugin.Log.LogWarning("The game's log pole or beam has changed: the board is only its box");
                return;
            }

            // Bronze is tried when Iron has no renderer; if both fail, the nails and the hook are
            // skipped.
            var iron = MaterialOf(scene, "Iron") ?? MaterialOf(scene, "Bronze");
            var look = new GameObject("wanted_look").transform;
            look.SetParent(board.transform, false);
            // A fixed seed, so every build gets the same jitter; adding or removing any R call
            // shifts all the jitter after it, notices included.
            var rnd = new System.Random(7);
            float R(float from, float to) { return from + (float)rnd.NextDouble() * (to - from); }

            // Posts: log poles, a hair off upright.
            for (var i = 0; i < 2; i++)
            {
                var side = i == 0 ? -1f : 1f;
                var post = Copy(look, "post", origPole);
                post.localPosition = new Vector3(side * PostX, 1.35f, PostZ);
                // Small random tilt and a random spin are applied on top of a base turn that
                // stands the log upright.
                post.localRotation = Quaternion.Euler(R(-1.5f, 1.5f), R(0f, 360f), R(-1.5f, 1.5f))
                                     * Quaternion.Euler(90f, 90f, 0f);
                post.localScale = new Vector3(0.60f / 1.1f, 0.75f / 1.3f, 2.75f / 1.85f);
            }

            // The panel: four planks stacked from its bottom edge, slightly askew.
            var sink = PostSink;
            for (var i = 0; i < 4; i++)
            {
                var plank = Copy(look, "plank", origPlank);
                Flatten(plank);
                // Plank i is centred at 1 + 0.3 × (i + 0.5): 1.15, 1.45, 1.75 and 2.05.
                plank.localPosition = new Vector3(
                    R(-0.04f, 0.04f),
                    PanelBottom + sink * (i + 0.5f),
                    PanelFront + 0.025f + R(-0.008f, 0.008f));
                plank.localRotation = Quaternion.Euler(0f, 0f, R(-0.8f, 0.8f));
                // Each plank is 2.16 to 2.28 wide and 0.27 to 0.285 tall, leaving thin gaps
                // between them; Fit turns these sizes into a real scale.
                plank.localScale = new Vector3(1.96f + R(0.2f, 0.32f), sink - R(0.015f, 0.03f), PlankDepth);
                Fit(plank);
            }

            // A beam along the top of the panel and another along its foot.
            Flatten(Beam(look, origPlank, new Vector3(0f, 2.25f, PanelFront + 0.020f), new Vector3(2.46f, 0.12f, 0.14f), R(-0.6f, 0.6f)));
            Flatten(Beam(look, origPlank, new Vector3(0f, PanelBottom - 0.05f, PanelFront + 0.030f), new Vector3(2.32f, 0.10f, 0.12f), R(-0.6f, 0.6f)));

            // The roof: two rows of planks either side of the ridge, pitched 38 degrees.
            for (var i = 0; i < 2; i++)
            {
                var side = i == 0 ? -1f : 1f;
                for (var j = 0; j < 2; j++)
                {
                    // Rise along the slope is 0.16 for the lower row and 0.52 for the upper.
                    var rise = 0.36f * (j + 0.5f) - 0.02f;
                    var roof = Copy(look, "roof", origPlank);
                    // For the lower row, height is about 3 − 0.03 − 0.16 × 0.616 ≈ 2.87 and depth
                    // is 0.52 ± 0.126, one row on each side of the ridge.
                    roof.localPosition = new Vector3(
                        R(-0.03f, 0.03f),
                        PostHeight - 0.03f - rise * Mathf.Sin(38f * Mathf.Deg2Rad) + j * 0.025f,
                        PostZ + side * rise * Mathf.Cos(38f * Mathf.Deg2Rad));
                    roof.localRotation = Quaternion.Euler(side * 38f + R(-1f, 1f), 0f, R(-0.6f, 0.6f));
                    roof.localScale = new Vector3(2.58f, 0.035f, 0.42f);
                    Fit(roof);
                }
            }

            // The ridge along the top of the posts.
            Beam(look, origPlank, new Vector3(0f, PostHeight - 0.01f, PostZ), new Vector3(
                2.66f, 0.10f, 0.10f), 0f);

            // The notices draw from the same random generator, continuing its sequence.
            AddNotices(look, scene, iron, rnd);
            AddPouch(look, scene, iron);
            AddColliders(board);
        }

        /// <summary>
        /// The board's notice slots in two rows of five, each a paper with its own
        /// collider, pinned with a nail, an arrow or a knife. Only every other slot
        /// starts shown.
        /// </summary>
        private static void AddNotices(Transform look, ZNetScene scene, Material iron, System.Random rnd)
        {
            // Uses the generator passed in, not a new one, so the sequence carries on from
            // AddLook.
            float R(float from, float to) { return from + (float)rnd.NextDouble() * (to - from); }
            // One mesh shared by all ten paper quads.
            var mesh = QuadMesh();
            var origArrow = scene.GetPrefab("ArrowWood")?.transform.Find("model");
            var origKnife = scene.GetPrefab("KnifeCopper")?.transform.Find("attach/knife");
            for (var i = 0; i < Slots; i++)
            {
                var col = i % 5;
                // Columns run from −0.8 to 0.8 in steps of 0.4, jittered by up to 0.03.
                var x = -0.8f + 0.4f * col + R(-0.03f, 0.03f);
                var y = (i < 5 ? 1.89f : 1.34f) + R(-0.04f, 0.04f);

                // Cards step 0.004 nearer the viewer by i % 3, so overlapping neighbours sit at
                // slightly different depths.
                var z = PanelFront - 0.025f - 0.004f * (i % 3);
                var slot = new GameObject($"notice_{i}").transform;
                slot.SetParent(look, false);
                slot.localPosition = new Vector3(x, y, z);
                slot.localRotation = Quaternion.Euler(0f, 0f, R(-7f, 7f));
                // Matches the board's layer so the card's collider is hit the same way the board's
                // are.
                slot.gameObject.layer = look.parent.gameObject.layer;

                // The card's own collider, for its hover and click.
                var box = slot.gameObject.AddComponent<BoxCollider>();
                box.center = new Vector3(0f, 0f, -0.005f);
                box.size = new Vector3(Paper.Width, Paper.Height, 0.02f);
                slot.gameObject.AddComponent<NoticePaper>();
                var paper = new GameObject("paper");
                paper.transform.SetParent(slot, false);
                paper.transform.localScale = new Vector3(Paper.Width, Paper.Height, 1f);
                paper.AddComponent<MeshFilter>().sharedMesh = mesh;
                // The material index is 2 for slot 0, 0 for slot 2, and i % 4 otherwise: slot 1
                // gets 1, slot 3 gets 3, slot 4 gets 0, slot 6 gets 2.
                paper.AddComponent<MeshRenderer>().sharedMaterial = Paper.For((Kind)(i == 2 ? 0 : i == 0 ? 2 : i % 4), scene);

                // Every pin aims at the same point, 0.045 below the card's top edge.
                var headAt = new Vector3(0f, Paper.Height / 2f - 0.045f, 0f); // Top edge, in from it
                var nail = new GameObject("pin_nail");
                nail.transform.SetParent(slot, false);
                if (iron != null)
                {
                    var n = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                    // The primitive's own collider is removed so the nail never blocks the card's
                    // collider.
                    UnityEngine.Object.DestroyImmediate(n.GetComponent<Collider>());
                    n.name = "nail";
                    n.transform.SetParent(nail.transform, false);
                    n.transform.localPosition = headAt;
                    n.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
                    n.transform.localScale = new Vector3(0.055f / 2.5f, 0.030f / 2.5f, 0.055f / 2.5f);
                    n.GetComponent<MeshRenderer>().sharedMaterial = iron;
                }
                // All three pin kinds are built for every slot where their source exists; only the
                // chosen one is left active.
                var fletched = origArrow != null ? Stuck(slot, "pin_arrow", origArrow, axis: 2, pointHigh: false, length: 0.75f, buried: 0.08f,
                    at: headAt, lean: Quaternion.Euler(R(8f, 14f), R(-12f, 12f), 0f)) : null;
                var blade = origKnife != null ? Stuck(slot, "pin_knife", origKnife, axis: 1, pointHigh: true, length: 0.32f, buried: 0.13f,
                    at: headAt, lean: Quaternion.Euler(R(-12f, -6f), R(-8f, 8f), R(0f, 360f))) : null;

                // Slots 0, 2, 4, 6 and 8 start shown; the rest start hidden.
                slot.gameObject.SetActive(i % 2 == 0);

                // Slot 6 gets the knife, slot 2 the arrow, and every other slot the nail; both
                // chosen slots are among the shown ones.
                var laid = i == 6 ? Pin.Knife : i == 2 ? Pin.Arrow : Pin.Nail;
                nail.SetActive(laid == Pin.Nail);
                if (fletched != null) fletched.SetActive(laid == Pin.Arrow);
                if (blade != null) blade.SetActive(laid == Pin.Knife);
            }
        }

        /// <summary>
        /// A copy of the game's item model, scaled to the given length and turned so
        /// its point runs into the board at the given spot.
        /// </summary>
        private static GameObject Stuck(Transform slot, string name, Transform source, int axis, bool pointHigh,
                                        float length, float buried, Vector3 at, Quaternion lean)
        {
            var pin = new GameObject(name);
            pin.transform.SetParent(slot, false);
            var model = Copy(pin.transform, "model", source);

            // The source must have a MeshFilter, since its mesh bounds set both the model's scale
            // and where its point is.
            var mesh = model.GetComponent<MeshFilter>().sharedMesh;
            var bounds = mesh.bounds;
            var tip = Vector3.zero;
            // A unit vector along the chosen mesh axis, positive when the point is at the high end
            // of that axis.
            tip[axis] = pointHigh ? 1f : -1f;
            // The centre of the bounds face at the point's end, used as the point's position in
            // mesh space.
            var measure = bounds.center + Vector3.Scale(tip, bounds.extents);
            // Uniform scale that makes the model's extent along that axis equal length; for a
            // knife 0.32 long this is 0.32 divided by its mesh size on axis 1.
            var scale = length / bounds.size[axis];

            // Turns the point to face +Z, into the board, then applies the lean.
            var q = lean * Quaternion.FromToRotation(tip, Vector3.forward);
            model.localRotation = q;
            model.localScale = Vector3.one * scale;
            // The point's target lies 0.025 plus buried along the leaned forward direction from
            // the aim point: 0.155 for the knife, 0.105 for the arrow.
            var anchor = at + lean * Vector3.forward * (0.025f + buried);
            // Offsets the model so its scaled, rotated point lands exactly on the anchor.
            model.localPosition = anchor - q * (measure * scale);
            return pin;
        }

        /// <summary>
        /// The coin pouch hanging from an iron hook on the panel's left. Hidden
        /// until it's needed.
        /// </summary>
        private static void AddPouch(Transform look, ZNetScene scene, Material iron)
        {
            var purseTop = new Vector3(-0.62f, 0.94f, PanelFront + 0.01f);
            // The hook runs from the panel face at the purse top out to 0.17 in front of the panel
            // face.
            var hookBottom = new Vector3(-0.62f, 0.96f, PanelFront - 0.17f);
            if (iron != null)
            {
                var hook = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                UnityEngine.Object.DestroyImmediate(hook.GetComponent<Collider>());
                hook.name = "wanted_hook";
                hook.transform.SetParent(look, false);
                // Unity's cylinder primitive is two units tall along its up axis, so it is centred
                // on the midpoint and its y scale is half the length.
                hook.transform.localPosition = (purseTop + hookBottom) / 2f;
                hook.transform.localRotation = Quaternion.FromToRotation(Vector3.up, hookBottom - purseTop);
                hook.transform.localScale = new Vector3(0.018f, (hookBottom - purseTop).magnitude / 2f, 0.018f);
                hook.GetComponent<MeshRenderer>().sharedMaterial = iron;
            }

            var purse = new GameObject("wanted_pouch").transform;
            purse.SetParent(look, false);
            purse.localPosition = hookBottom + new Vector3(0f, -0.010f, 0.03f);
            purse.localRotation = Quaternion.Euler(0f, 15f, 0f);
            // Hidden at build time; code elsewhere shows it when needed.
            purse.localScale = Vector3.one * 2.2f;

            // A null from PouchModel only logs a warning; the empty holder stays.
            if (PouchModel.Make(purse, scene) == null) Plugin.Log.LogWarning("No material for the coin pouch: the board shows none");
            purse.gameObject.SetActive(false);
        }

        /// <summary>
        /// Box colliders for the two posts, the panel and the roof, each carrying a
        /// BoardFace.
        /// </summary>
        private static void AddColliders(GameObject board)
        {
            void Box(string name, Vector3 center, Vector3 size)
            {
                var holder = new GameObject(name);
                // Copies the board's layer so these colliders behave like the chest's own.
                holder.layer = board.layer;
                holder.transform.SetParent(board.transform, false);

                var collider = holder.AddComponent<BoxCollider>();
                collider.center = center;
                collider.size = size;
                holder.AddComponent<BoardFace>();
            }

            // The post colliders are centred at 1.5 and three tall, spanning from 0 to the roof.
            Box("wanted_collider_post_l", new Vector3(-PostX, PanelTop - 0.7f, PostZ),
                new Vector3(PostSink, PostHeight, PostSink));
            Box("wanted_collider_post_r", new Vector3(PostX, PanelTop - 0.7f, PostZ),
                new Vector3(PostSink, PostHeight, PostSink));
            // The panel collider is centred at 1.6, 1.4 tall (0.2 taller than the planks) and sits
            // at depth 0.345.
            Box("wanted_collider_panel", new Vector3(0f, (PanelBottom + PanelTop) / 2f, PanelFront + 0.025f),
                new Vector3(2.26f, PanelTop - PanelBottom + 0.2f, 0.09f));
            Box("wanted_collider_roof", new Vector3(0f, PostHeight - 0.2f, PostZ), new Vector3(2.56f, 0.40f, 0.90f));
        }

        /// <summary>
        /// Gives a plank one shared copy of its material with the shader's vertex
        /// noise and ripple switched off, so the panel's planks stay level.
        /// </summary>
        private static void Flatten(Transform part)
        {
            var renderer = part.GetComponent<MeshRenderer>();
            // Made from the first flattened part's material, then shared by every part flattened
            // after it.
            if (_flatPlanks == null)
            {
                _flatPlanks = new Material(renderer.sharedMaterial) { name = "wanted_planks" };
                // Each property is zeroed only if the shader has it; the keyword is disabled
                // regardless.
                if (_flatPlanks.HasProperty("_ValueNoiseVertex")) _flatPlanks.SetFloat("_ValueNoiseVertex", 0f);
                if (_flatPlanks.HasProperty("_RippleDistance")) _flatPlanks.SetFloat("_RippleDistance", 0f);
                _flatPlanks.DisableKeyword("_VALUENOISEVERTEX_ON");
            }
            renderer.sharedMaterial = _flatPlanks;
        }

        private static Transform Beam(Transform parent, Transform plank, Vector3 at, Vector3 size, float tilt)
        {
            var beam = Copy(parent, "beam", plank);
            beam.localPosition = at;
            // Tilt is about the beam's own long axis, so a beam leans in the panel's plane.
            beam.localRotation = Quaternion.Euler(0f, 0f, tilt);
            beam.localScale = size;
            Fit(beam);
            return beam;
        }

        /// <summary>
        /// The game's models are not centred round their origin, so measure the mesh:
        /// the local scale asked for becomes the part's size, centred where asked for.
        /// </summary>
        private static void Fit(Transform t)
        {
            var bounds = t.GetComponent<MeshFilter>().sharedMesh.bounds;
            var scale = t.localScale;
            // Example: a mesh 2 wide asked to be 2.2 gets an x scale of 1.1; a zero-sized bounds
            // axis would divide by zero.
            var fitted = new Vector3(scale.x / bounds.size.x, scale.y / bounds.size.y, scale.z / bounds.size.z);
            t.localScale = fitted;
            // Shifts the part by its rotated, scaled mesh centre, so the mesh centre lands on the
            // requested position.
            t.localPosition -= t.localRotation * Vector3.Scale(fitted, bounds.center);
        }

        /// <summary>
        /// Copies only the mesh and materials, with no colliders or other components from the
        /// source.
        /// </summary>
        private static Transform Copy(Transform parent, string name, Transform source)
        {
            var holder = new GameObject(name);
            holder.transform.SetParent(parent, false);
            holder.AddComponent<MeshFilter>().sharedMesh = source.GetComponent<MeshFilter>().sharedMesh;
            holder.AddComponent<MeshRenderer>().sharedMaterials = source.GetComponent<MeshRenderer>().sharedMaterials;
            return holder.transform;
        }

        /// <summary>
        /// A unit quad centred on its origin in the z = 0 plane; each call makes a new mesh.
        /// </summary>
        private static Mesh QuadMesh()
        {
            var mesh = new Mesh { name = "wanted_quad" };
            mesh.vertices = new[] {
                new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f),
                new Vector3(-0.5f, 0.5f, 0f),  new Vector3(0.5f, 0.5f, 0f),
            };
            mesh.uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f) };
            // Two triangles over the four corners, with the same winding in both.
            mesh.triangles = new[] { 0, 2, 1, 2, 3, 1 };
            mesh.RecalculateNormals();
            mesh.RecalculateTangents();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// The shared material of the game's own item, to borrow for the nail and
        /// the hook.
        /// </summary>
        private static Material MaterialOf(ZNetScene scene, string itemPrefab)
        {
            var item = scene.GetPrefab(itemPrefab);
            // Takes the first MeshRenderer found in the item, inactive children included.
            var renderer = item != null ? item.GetComponentInChildren<MeshRenderer>(true) : null;
            return renderer != null ? renderer.sharedMaterial : null;
        }

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class ZNetScene_Awake
        {
            private static void Postfix(ZNetScene __instance)
            {
                // Exceptions are caught and logged so a failed board never stops the rest of the
                // scene's Awake.
                try { Board.Register(__instance); }
                catch (Exception e) { Plugin.Log.LogError("Registering the Wanted board failed: " + e); }
            }
        }
    }
}
