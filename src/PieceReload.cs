using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Wanted;

/// <summary>
/// Swapping a piece's prefab in while the game runs: the scene's prefab lists, the piece
/// tables it sits on, and the components of objects of it already in the world.
/// </summary>
internal static class PieceReload {
    private static readonly FieldInfo NamedField = AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs");
    private static readonly FieldInfo InstancesField = AccessTools.Field(typeof(ZNetScene), "m_instances");

    /// <summary>
    /// Every piece table a piece has been put on, so it can be taken off them all.
    /// </summary>
    private static readonly HashSet<PieceTable> Tables = new();

    /// <summary>
    /// Puts a prefab in the scene in place of any other of the same name, and on its table
    /// (when it has one) the same way.
    /// </summary>
    public static void ReplacePrefab(ZNetScene scene, GameObject prefab, PieceTable table) {
        // Other prefabs of the same name go first so the scene's list ends up with only this one;
        // null entries are left in the scene list.
        scene.m_prefabs.RemoveAll(p => p != prefab && p != null && p.name == prefab.name);
        if (!scene.m_prefabs.Contains(prefab)) {
            scene.m_prefabs.Add(prefab);
        }

        ((Dictionary<int, GameObject>)NamedField.GetValue(scene))[prefab.name.GetStableHashCode()] = prefab;
        if (table != null) {
            table.m_pieces.RemoveAll(p => p == null || (p != prefab && p.name == prefab.name));
            if (!table.m_pieces.Contains(prefab)) {
                table.m_pieces.Add(prefab);
            }

            // Remembered so UnloadPiece can take the piece off every table it was put on.
            Tables.Add(table);
        }
    }

    /// <summary>
    /// Takes a prefab off every table it has been put on, and off the given one.
    /// </summary>
    public static void UnloadPiece(GameObject prefab, PieceTable table) {
        if (prefab == null) {
            return;
        }

        if (table != null) {
            Tables.Add(table);
        }

        // Removes only this exact prefab object; a namesake put on a table later stays.
        foreach (PieceTable t in Tables) {
            _ = t.m_pieces.Remove(prefab);
        }
    }

    /// <summary>
    /// On the live objects of a prefab, swaps any component whose type comes from another
    /// assembly but has a namesake in this one for this assembly's own. Returns how many
    /// objects changed.
    /// </summary>
    public static int Reattach(ZNetScene scene, GameObject prefab) {
        if (scene == null || prefab == null) {
            return 0;
        }

        int hash = prefab.name.GetStableHashCode();
        int fixedCount = 0;
        Assembly own = typeof(PieceReload).Assembly;
        Dictionary<ZDO, ZNetView> instances = (Dictionary<ZDO, ZNetView>)InstancesField.GetValue(scene);
        // Copied to a list, because destroying and adding components could change the scene's
        // instance dictionary mid-loop.
        foreach (ZNetView view in instances.Values.ToList()) {
            if (view == null || view.GetZDO() == null || view.GetZDO().GetPrefab() != hash) {
                continue;
            }

            bool rewired = false;
            foreach (MonoBehaviour comp in view.GetComponentsInChildren<MonoBehaviour>(true)) {
                // Components already of this assembly are left alone, so calling this twice
                // changes nothing the second time.
                if (comp == null || comp.GetType().Assembly == own) {
                    continue;
                }

                // Matched by full type name; the new component starts with its fields at their
                // defaults, not the old one's values.
                System.Type replacement = own.GetType(comp.GetType().FullName, false);
                if (replacement == null || !typeof(MonoBehaviour).IsAssignableFrom(replacement)) {
                    continue;
                }

                GameObject go = comp.gameObject;
                // Destroyed immediately so the old and new component of the same name never sit on
                // the object together.
                Object.DestroyImmediate(comp);
                _ = go.AddComponent(replacement);
                rewired = true;
            }

            if (rewired) {
                fixedCount++;
            }
        }

        return fixedCount;
    }
}
